// Stands in for Xamarin.Forms' Android platform (Forms.Init with its platform services, system resources and ticker)
// and Android's main looper: one UI thread works through a queue, and a SynchronizationContext on it brings awaits back.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ConsoleHost
{
    public class UiLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        public Thread Thread { get; }
        public event Action<Exception> Error;

        public UiLoop()
        {
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                // An exception from a queued action goes to Error and the loop keeps going,
                // whereas an unhandled exception on Android's main looper ends the app.
                foreach (var action in queue.GetConsumingEnumerable())
                    try { action(); } catch (Exception e) { Error?.Invoke(e); }
            }) { IsBackground = true, Name = "UI" };
            Thread.Start();
        }

        public int Pending => queue.Count;
        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;

        public T Invoke<T>(Func<T> func)
        {
            if (Thread.CurrentThread == Thread) return func();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add(() => { try { done.SetResult(func()); } catch (Exception e) { done.SetException(e); } });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return 0; });
    }

    class PlatformServices : IPlatformServices
    {
        readonly UiLoop ui;
        readonly Action<string> note;
        readonly Action quit;
        public PlatformServices(UiLoop ui, Action<string> note, Action quit) { this.ui = ui; this.note = note; this.quit = quit; }

        public bool IsInvokeRequired => Thread.CurrentThread != ui.Thread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Always Light in this stub, while Android reports whether the device is in dark or light
        /// mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);
        public Ticker CreateTicker() => new LoopTicker(ui);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        /// <summary>
        /// This stub gives Color.Default for every name, unlike Android, which maps its platform
        /// color names to system colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("The console host has no isolated storage.");
        public void OpenUriAction(Uri uri) => note("Open: " + uri);
        public void QuitApplication() => quit();
        /// <summary>
        /// Always Size.Zero in this stub, where Android measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);

        // The sizes Android's platform services give.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Medium => 18, NamedSize.Large => 22, NamedSize.Body => 16, NamedSize.Caption => 12,
            NamedSize.Header => 96, NamedSize.Subtitle => 16, NamedSize.Title => 24, _ => 14
        };

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => ui.Post(__ => { if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan); else timer.Dispose(); }, null));
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }
    }

    class LoopTicker : Ticker
    {
        readonly UiLoop ui;
        Timer timer;
        public LoopTicker(UiLoop ui) => this.ui = ui;
        protected override void EnableTimer() => timer = new Timer(_ => ui.Post(__ => SendSignals(), null), null, 16, 16);
        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
