// Stand-in for Xamarin.Essentials (its portable build throws off a device): Preferences kept in a JSON file
// (XAMARIN_ESSENTIALS_PREFERENCES, default in the user's local application data), Connectivity as the host
// sets it (Internet until switched off), and Launcher printing the address it would open.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object Lock = new object();

        static string FilePath => Environment.GetEnvironmentVariable("XAMARIN_ESSENTIALS_PREFERENCES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xamarin-essentials-preferences.json");

        static Dictionary<string, Dictionary<string, string>> Load() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath))
            : new Dictionary<string, Dictionary<string, string>>();

        static void Change(string sharedName, Action<Dictionary<string, string>> change)
        {
            lock (Lock)
            {
                var all = Load();
                if (!all.TryGetValue(sharedName ?? "", out var values))
                    all[sharedName ?? ""] = values = new Dictionary<string, string>();
                change(values);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
        }

        public static bool ContainsKey(string key, string sharedName)
        {
            lock (Lock)
                return Load().TryGetValue(sharedName ?? "", out var values) && values.ContainsKey(key);
        }

        public static void Remove(string key, string sharedName) => Change(sharedName, values => values.Remove(key));

        /// <summary>
        /// A null string is kept here as a key with a null value, so ContainsKey stays true, while
        /// Xamarin.Essentials removes the key.
        /// </summary>
        public static void Set(string key, string value, string sharedName) => Change(sharedName, values => values[key] = value);
        public static void Set(string key, bool value, string sharedName) => Set(key, value.ToString(), sharedName);
        public static void Set(string key, int value, string sharedName) => Set(key, value.ToString(CultureInfo.InvariantCulture), sharedName);
        public static void Set(string key, long value, string sharedName) => Set(key, value.ToString(CultureInfo.InvariantCulture), sharedName);
        public static void Set(string key, double value, string sharedName) => Set(key, value.ToString("R", CultureInfo.InvariantCulture), sharedName);
        public static void Set(string key, float value, string sharedName) => Set(key, value.ToString("R", CultureInfo.InvariantCulture), sharedName);
        public static void Set(string key, DateTime value, string sharedName) => Set(key, value.ToBinary().ToString(CultureInfo.InvariantCulture), sharedName);

        static T Get<T>(string key, T defaultValue, string sharedName, Func<string, T> parse)
        {
            lock (Lock)
                return Load().TryGetValue(sharedName ?? "", out var values) && values.TryGetValue(key, out var text) ? parse(text) : defaultValue;
        }

        public static string Get(string key, string defaultValue, string sharedName) => Get(key, defaultValue, sharedName, s => s);
        public static bool Get(string key, bool defaultValue, string sharedName) => Get(key, defaultValue, sharedName, bool.Parse);
        public static int Get(string key, int defaultValue, string sharedName) => Get(key, defaultValue, sharedName, s => int.Parse(s, CultureInfo.InvariantCulture));
        public static long Get(string key, long defaultValue, string sharedName) => Get(key, defaultValue, sharedName, s => long.Parse(s, CultureInfo.InvariantCulture));
        public static double Get(string key, double defaultValue, string sharedName) => Get(key, defaultValue, sharedName, s => double.Parse(s, CultureInfo.InvariantCulture));
        public static float Get(string key, float defaultValue, string sharedName) => Get(key, defaultValue, sharedName, s => float.Parse(s, CultureInfo.InvariantCulture));
        public static DateTime Get(string key, DateTime defaultValue, string sharedName) => Get(key, defaultValue, sharedName, s => DateTime.FromBinary(long.Parse(s, CultureInfo.InvariantCulture)));
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    /// <summary>
    /// Setting NetworkAccess raises no ConnectivityChanged event, which Xamarin.Essentials raises
    /// when access changes.
    /// </summary>
    public static class Connectivity
    {
        // The host switches this off and on; there is no device to ask.
        public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    }

    public static class Launcher
    {
        public static Task<bool> TryOpenAsync(string uri)
        {
            Console.WriteLine($"Launcher: open {uri}");
            // Success is reported for any address, where Xamarin.Essentials returns false when no
            // app can open it.
            return Task.FromResult(true);
        }
    }
}
