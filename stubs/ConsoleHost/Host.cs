// Stands in for the Android head (GalvoBexDroid/src/MainActivity.cs: Forms.Init, then LoadApplication(new App()))
// and for Xamarin.Forms' Android renderer: pages appear and disappear as App.MainPage changes, the screen is printed
// as numbered elements, and commands do what a person's touches and the hardware back button do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using GalvoBex;
using Syncfusion.SfNumericTextBox.XForms;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.PopupLayout;
using Syncfusion.XForms.ProgressBar;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ConsoleHost
{
    public partial class Host : IMessage, IVersionInfo, ICloseApp
    {
        public const string AppVersion = "1.0";
        static UiLoop ui;
        static readonly object subscriber = new object();

        public static Host Current { get; private set; }
        public Application App { get; private set; }
        public List<string> Toasts { get; } = new List<string>();
        public List<Exception> Errors { get; } = new List<Exception>();
        // ICloseApp.Close (or Xamarin.Forms' quit) was called: on a phone the app has ended.
        public bool Closed { get; private set; }
        public bool Ended => Closed || quit;

        record Item(Element E, string Text, Row Row = null, object Extra = null);
        record Row(Element List, object Item, Element Cell, int Index);

        readonly List<object> asks = new List<object>(); // pending AlertArguments and ActionSheetArguments
        readonly StringBuilder notes = new StringBuilder();
        readonly ConditionalWeakTable<Element, Dictionary<object, Element>> rows = new ConditionalWeakTable<Element, Dictionary<object, Element>>();
        List<Item> items = new List<Item>();
        List<SfPopupLayout> popups = new List<SfPopupLayout>();
        Page shown, shownTab;
        bool quit;

        // IVersionInfo: the installed build's version; a test may install an older one.
        public string Version { get; set; } = AppVersion;
        public void LongAlert(string message) => Toast(message);
        public void ShortAlert(string message) => Toast(message);
        public void Close() { Closed = true; Note("App closed"); }

        void Toast(string message) { lock (Toasts) Toasts.Add(message); Note("Toast: " + message); }
        void Note(string line) { lock (notes) notes.AppendLine(line); }

        public static Host Start(Func<Application> createApp)
        {
            if (ui == null)
            {
                ui = new UiLoop();
                ui.Error += e => { Current?.Errors.Add(e); Current?.Note("Error: " + e); };
                ui.Invoke(() =>
                {
                    Device.PlatformServices = new PlatformServices(ui, line => Current?.Note(line), () => Current?.Close());
                    Device.SetIdiom(TargetIdiom.Phone);
                    DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                    MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (p, a) => Current?.Ask(p, a));
                    MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (p, a) => Current?.Ask(p, a));
                });
            }
            var host = Current = new Host();
            ui.Invoke(() =>
            {
                DependencyService.RegisterSingleton<IMessage>(host);
                DependencyService.RegisterSingleton<IVersionInfo>(host);
                DependencyService.RegisterSingleton<ICloseApp>(host);
                Application.Current = host.App = createApp();
                host.App.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Device.BeginInvokeOnMainThread(host.Sync); };
                host.Sync();
                host.App.SendStart();
            });
            host.Drain();
            return host;
        }

        // Alerts from pages of an earlier App (a restart in the same process) are not this screen's.
        void Ask(Page page, object args)
        {
            Element root = page;
            while (root.Parent != null) root = root.Parent;
            if (root == App) lock (asks) asks.Add(args);
        }

        // What the renderer does when the shown page or tab changes.
        void Sync()
        {
            var page = App.MainPage;
            if (page != shown)
            {
                shown?.SendDisappearing();
                shown = page;
                shownTab = (page as TabbedPage)?.CurrentPage;
                if (page == null) return;
                page.IsPlatformEnabled = true;
                if (page is TabbedPage tabs)
                {
                    foreach (var child in tabs.Children) child.IsPlatformEnabled = true;
                    tabs.CurrentPageChanged -= TabChanged;
                    tabs.CurrentPageChanged += TabChanged;
                }
                page.SendAppearing();
            }
            else if (page is TabbedPage tabs && tabs.CurrentPage != shownTab)
            {
                shownTab?.SendDisappearing();
                shownTab = tabs.CurrentPage;
                shownTab?.SendAppearing();
            }
        }

        void TabChanged(object sender, EventArgs e) => Device.BeginInvokeOnMainThread(Sync);

        // Lets the UI thread work off what the last command queued.
        void Drain()
        {
            ui.Invoke(() => { });
            for (int i = 0; i < 100 && ui.Pending > 0; i++) ui.Invoke(() => { });
        }

        // Runs one command and returns what the screen shows after it (with the toasts and notes since the last one).
        public string Run(string command)
        {
            string result = "";
            try { result = Do(command.Trim()); }
            catch (Exception e) when (e is HostException || e is FormatException) { result = e.Message + "\n"; }
            catch (Exception e) { Errors.Add(e); result = "Error: " + e + "\n"; }
            var view = quit ? "" : ui.Invoke(Show);
            lock (notes)
            {
                result = notes + result + view;
                notes.Clear();
            }
            return result;
        }

        // Shows the screen until it holds the text, at most the given seconds; returns all it showed meanwhile.
        public string WaitFor(string text, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            var view = Run("show");
            while (!view.Contains(text) && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
                view += Run("show");
            }
            return view;
        }

        string Do(string command)
        {
            var parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts.Length > 0 ? parts[0] : "show";
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (verb)
            {
                case "show": return "";
                case "quit": quit = true; return "";
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture)));
                    Drain();
                    return "";
                case "network":
                    Connectivity.NetworkAccess = arg == "off" ? NetworkAccess.None : NetworkAccess.Internet;
                    return "";
                case "ok": case "cancel": case "back":
                    ui.Invoke(() => Answer(verb));
                    break;
                case "tap": case "select": case "check": case "type":
                    ui.Invoke(() => Touch(verb, arg));
                    break;
                default:
                    throw new HostException("Commands: show, type N text, tap N, select N, check N, back, ok, cancel, network off|on, wait S, quit");
            }
            Drain();
            return "";
        }

        void Answer(string verb)
        {
            object ask;
            lock (asks) { ask = asks.LastOrDefault(); asks.Remove(ask); }
            var ok = verb == "ok";
            if (ask is AlertArguments alert) alert.SetResult(ok);
            else if (ask is ActionSheetArguments sheet) sheet.SetResult(ok ? sheet.Buttons?.FirstOrDefault() ?? sheet.Destruction : sheet.Cancel);
            else
            {
                var popup = popups.LastOrDefault(p => p.IsOpen && (verb != "back" || p.ClosePopupOnBackButtonPressed));
                if (popup != null) popup.IsOpen = false;
                else if (verb != "back") throw new HostException("Nothing to answer.");
                else if (!App.MainPage.SendBackButtonPressed()) Note("Back not handled: Android would close the activity.");
            }
        }

        void Touch(string verb, string arg)
        {
            var target = verb == "type" ? arg.Split(' ', 2)[0] : arg;
            var text = verb == "type" ? arg.Substring(target.Length).TrimStart() : null;
            var item = Find(target.Trim('"'));
            lock (asks)
                if (asks.Count > 0 && !(item.Extra is ActionSheetArguments))
                    throw new HostException("An alert is open: answer it with ok or cancel.");
            if (item.E is VisualElement { IsEnabled: false })
                throw new HostException($"{item.E.StyleId ?? item.Text} is disabled.");
            switch (verb, item.E)
            {
                // Sets the whole text in one step, so TextChanged fires once, unlike typing on an
                // Android keyboard, where the text changes and TextChanged fires with each
                // keystroke.
                case ("type", Entry entry): entry.Text = text; break;
                case ("type", Editor editor): editor.Text = text; break;
                case ("type", SfNumericTextBox numeric): numeric.Value = double.Parse(text, CultureInfo.InvariantCulture); break;
                case ("type", DatePicker date): date.Date = DateTime.Parse(text, CultureInfo.InvariantCulture); break;
                case ("check", SfCheckBox box): box.IsChecked = box.IsChecked != true; break;
                case ("check", Switch sw): sw.IsToggled = !sw.IsToggled; break;
                case ("check", CheckBox box): box.IsChecked = !box.IsChecked; break;
                case ("select", _) when item.Row != null: Select(item.Row); break;
                // Raises only Clicked, while a touch on an Android button also raises Pressed and
                // Released before Clicked.
                case ("tap", Button button): button.SendClicked(); break;
                case ("tap", Page tab) when item.Extra is TabbedPage tabs: tabs.CurrentPage = tab; break;
                case ("tap", null) when item.Extra is ActionSheetArguments sheet:
                    lock (asks) asks.Remove(sheet);
                    sheet.SetResult(item.Text);
                    break;
                case ("tap", _):
                    var view = item.E as View;
                    while (view != null && !view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) view = view.Parent as View;
                    // Fires every TapGestureRecognizer on the nearest view that has one, whatever
                    // its NumberOfTapsRequired, whereas on a device a recognizer fires only after
                    // that many taps.
                    if (view != null)
                        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) tap.SendTapped(view);
                    else if (item.Row != null) Select(item.Row);
                    else throw new HostException($"Nothing to tap at {target}.");
                    break;
                default: throw new HostException($"Can't {verb} {item.E?.GetType().Name} {target}.");
            }
        }

        static void Select(Row row)
        {
            if (row.List is ListView list)
                list.NotifyRowTapped(row.Index, row.Cell as Cell);
            else if (row.List is SelectableItemsView view)
            {
                // On a device, a tap in Multiple mode toggles the item and removes it if it is
                // already selected, but here it is always added. With SelectionMode None the item
                // still becomes SelectedItem here, although a tap on a device selects nothing.
                if (view.SelectionMode == SelectionMode.Multiple) view.SelectedItems.Add(row.Item);
                else view.SelectedItem = row.Item;
            }
        }

        // By number: what the last screen showed; by x:Name or text: what the screen shows now.
        Item Find(string target)
        {
            if (int.TryParse(target, out var n))
                return n >= 1 && n <= items.Count ? items[n - 1] : throw new HostException($"No element {n}.");
            Show();
            return items.FirstOrDefault(i => i.E?.StyleId == target)
                ?? items.FirstOrDefault(i => string.Equals(i.Text.Trim(), target, StringComparison.OrdinalIgnoreCase))
                ?? throw new HostException($"No element {target}.");
        }

        string Show()
        {
            var sb = new StringBuilder();
            items = new List<Item>();
            popups = new List<SfPopupLayout>();
            var page = App.MainPage;
            sb.AppendLine($"== {page?.GetType().Name}{(string.IsNullOrEmpty(page?.Title) ? "" : ": " + page.Title)} ==");
            Walk(page, sb, null);
            for (int i = 0; i < popups.Count; i++)
                if (popups[i].IsOpen)
                {
                    var view = popups[i].PopupView;
                    sb.AppendLine($"-- popup {popups[i].StyleId} \"{view.HeaderTitle}\" (ok: {view.AcceptButtonText ?? "OK"}) --");
                    Walk(view.Content, sb, null);
                }
            lock (asks)
                foreach (var ask in asks)
                    if (ask is AlertArguments a)
                        sb.AppendLine($"-- alert \"{a.Title}\": {a.Message} (ok: {a.Accept ?? a.Cancel}{(a.Accept != null ? ", cancel: " + a.Cancel : "")}) --");
                    else if (ask is ActionSheetArguments s)
                    {
                        sb.AppendLine($"-- action sheet \"{s.Title}\" (cancel: {s.Cancel}) --");
                        foreach (var choice in (s.Buttons ?? Enumerable.Empty<string>()).Append(s.Destruction).Where(c => c != null))
                            Add(sb, new Item(null, choice, null, s), "Choice");
                    }
            return sb.ToString();
        }

        void Add(StringBuilder sb, Item item, string kind)
        {
            items.Add(item);
            var flags = (item.E is VisualElement { IsEnabled: false } ? " (disabled)" : "")
                + (item.E is View v && !(v is Button) && v.GestureRecognizers.Count > 0 ? " (tap)" : "");
            var row = item.Row == null ? "" : $"[row {item.Row.Index + 1}] ";
            sb.AppendLine($"{items.Count,3} {row}{kind}{(string.IsNullOrEmpty(item.E?.StyleId) ? "" : " " + item.E.StyleId)}{(item.Text == "" ? "" : ": " + item.Text.Replace("\n", " | "))}{flags}");
        }

        void Walk(Element e, StringBuilder sb, Row row)
        {
            if (e == null || e is VisualElement { IsVisible: false }) return;
            if (e is SfPopupLayout popup) { popups.Add(popup); return; }
            var text = Describe(e);
            if (text != null) Add(sb, new Item(e, text, row), e.GetType().Name);
            switch (e)
            {
                case TabbedPage tabs:
                    foreach (var tab in tabs.Children)
                        Add(sb, new Item(tab, tab.Title + (tab == tabs.CurrentPage ? " (current)" : ""), null, tabs), "Tab");
                    Walk(tabs.CurrentPage, sb, null);
                    return;
                case ListView list: Rows(list, list.ItemsSource, list.ItemTemplate, sb); return;
                case ItemsView view:
                    if (!Rows(view, view.ItemsSource, view.ItemTemplate, sb))
                        if (view.EmptyView is View empty) Walk(empty, sb, null);
                        else if (view.EmptyView != null) Add(sb, new Item(view, view.EmptyView.ToString()), "Empty");
                    return;
                case ViewCell cell: Walk(cell.View, sb, row); return;
            }
            foreach (var child in e.LogicalChildren) Walk(child, sb, row);
        }

        // List rows as the renderer makes them: one from the ItemTemplate per item, kept while the item stays in the list.
        bool Rows(Element list, IEnumerable source, DataTemplate template, StringBuilder sb)
        {
            var old = rows.GetOrCreateValue(list);
            var now = new Dictionary<object, Element>(ReferenceEqualityComparer.Instance);
            foreach (var item in source?.Cast<object>().Where(i => i != null) ?? Enumerable.Empty<object>())
            {
                if (!old.TryGetValue(item, out var cell))
                {
                    var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : template;
                    cell = chosen?.CreateContent() as Element ?? new Label { Text = item.ToString() };
                    cell.Parent = list;
                    cell.BindingContext = item;
                }
                now[item] = cell;
                var count = items.Count;
                var row = new Row(list, item, cell, now.Count - 1);
                Walk(cell, sb, row);
                if (items.Count == count) Add(sb, new Item(cell, item.ToString(), row), "Row");
            }
            foreach (var gone in old.Where(o => !now.ContainsKey(o.Key))) gone.Value.BindingContext = null;
            rows.AddOrUpdate(list, now);
            return now.Count > 0;
        }

        static string Describe(Element e) => e switch
        {
            Label label => label.FormattedText?.ToString() ?? label.Text ?? (string.IsNullOrEmpty(label.StyleId) ? null : ""),
            Button button => button.Text ?? "",
            Entry entry => !string.IsNullOrEmpty(entry.Text) ? entry.Text : entry.Placeholder == null ? "" : $"({entry.Placeholder})",
            Editor editor => editor.Text ?? "",
            SfCheckBox box => (box.IsChecked == true ? "[x] " : "[ ] ") + box.Text,
            SfNumericTextBox numeric => Convert.ToString(numeric.Value, CultureInfo.InvariantCulture) ?? "",
            SfLinearProgressBar bar => bar.Progress.ToString(CultureInfo.InvariantCulture),
            DatePicker date => date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Switch sw => sw.IsToggled ? "on" : "off",
            CheckBox box => box.IsChecked ? "[x]" : "[ ]",
            ActivityIndicator busy => busy.IsRunning ? "running" : null,
            Image image => Drawn(image.Source) ? "" : null,
            TextCell cell => cell.Text + (string.IsNullOrEmpty(cell.Detail) ? "" : " | " + cell.Detail),
            View view when view.GestureRecognizers.Count > 0 || !string.IsNullOrEmpty(view.StyleId) && !(view is Layout) => "",
            _ => null
        };

        // The renderer draws an image only when its source gives a picture (a resource missing from the app gives none).
        static bool Drawn(ImageSource source)
        {
            // Only a StreamImageSource can count as drawn. Images from a FileImageSource or
            // UriImageSource are treated as not drawn and are left off the screen listing, unlike
            // the Android renderer, which draws them when the file or address gives a picture.
            using var stream = (source as StreamImageSource)?.Stream(CancellationToken.None).Result;
            return stream != null;
        }

        class HostException : Exception
        {
            public HostException(string message) : base(message) { }
        }
    }
}
