/*
 * Stores and reads typed app settings through Xamarin.Essentials Preferences, always inside the
 * named preferences container given to the constructor. Each public overload hands its value to
 * the private overload of the same type, and that overload calls Preferences with the container
 * name, so settings are shared only between instances built with the same name. Reads first test
 * ContainsKey and fall back to the caller's default when the key is absent. Removal is also
 * guarded by ContainsKey and never lets an exception reach the caller.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace GalvoBex.AppSettings
{
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// Preferences container name passed to every Preferences call; it is fixed for the life of
        /// the instance.
        /// </summary>
        private readonly string SharedName;

        public SettingsService(string sharedName)
        {
            SharedName = sharedName;
        }


        /// <summary>
        /// Public writers forward to the private overload chosen by the value's static type, so an
        /// int is stored as an int and should be read back with the int reader.
        /// </summary>
        public void AddOrUpdateValue(string key, bool value) => AddOrUpdateValueInternal(key, value);

        public void AddOrUpdateValue(string key, string value) => AddOrUpdateValueInternal(key, value);

        public void AddOrUpdateValue(string key, int value) => AddOrUpdateValueInternal(key, value);

        public void AddOrUpdateValue(string key, long value) => AddOrUpdateValueInternal(key, value);

        public void AddOrUpdateValue(string key, float value) => AddOrUpdateValueInternal(key, value);

        public void AddOrUpdateValue(string key, double value) => AddOrUpdateValueInternal(key, value);

        public void AddOrUpdateValue(string key, DateTime value) => AddOrUpdateValueInternal(key, value);

        /// <summary>
        /// The type of the default argument picks the reader overload: a literal 0 selects the int
        /// reader, while 0L selects the long reader.
        /// </summary>
        public bool GetValueOrDefault(string key, bool defaultValue) => GetValueOrDefaultInternal(key, defaultValue);
        public string GetValueOrDefault(string key, string defaultValue) => GetValueOrDefaultInternal(key, defaultValue);
        public int GetValueOrDefault(string key, int defaultValue) => GetValueOrDefaultInternal(key, defaultValue);
        public long GetValueOrDefault(string key, long defaultValue) => GetValueOrDefaultInternal(key, defaultValue);
        public float GetValueOrDefault(string key, float defaultValue) => GetValueOrDefaultInternal(key, defaultValue);
        public double GetValueOrDefault(string key, double defaultValue) => GetValueOrDefaultInternal(key, defaultValue);
        public DateTime GetValueOrDefault(string key, DateTime defaultValue) => GetValueOrDefaultInternal(key, defaultValue);

        public void RemoveValue(string key) => RemoveInternal(key);

        private void AddOrUpdateValueInternal(string key, bool value) => Preferences.Set(key, value, SharedName);

        private void AddOrUpdateValueInternal(string key, string value)
        {
            // A null string is never stored; it deletes the key instead, so a later read returns
            // the caller's default rather than null.
            if (value == null)
                Preferences.Remove(key, SharedName);
            else
                Preferences.Set(key, value, SharedName);
        }

        private void AddOrUpdateValueInternal(string key, int value) => Preferences.Set(key, value, SharedName);

        private void AddOrUpdateValueInternal(string key, long value) => Preferences.Set(key, value, SharedName);

        private void AddOrUpdateValueInternal(string key, double value) => Preferences.Set(key, value, SharedName);

        private void AddOrUpdateValueInternal(string key, float value) => Preferences.Set(key, value, SharedName);

        private void AddOrUpdateValueInternal(string key, DateTime value) => Preferences.Set(key, value, SharedName);


        /// <summary>
        /// value starts as null and receives the stored bool only if the key exists; the ?? then
        /// supplies defaultValue for a missing key.
        /// </summary>
        private bool GetValueOrDefaultInternal(string key, bool defaultValue = false)
        {
            bool? value = null;
            if (Preferences.ContainsKey(key, SharedName))
                value = Preferences.Get(key, defaultValue, SharedName);

            return value ?? defaultValue;
        }

        /// <summary>
        /// When the key exists, Preferences.Get returns the stored string; when it is absent, value
        /// stays null, so an absent key yields defaultValue.
        /// </summary>
        private string GetValueOrDefaultInternal(string key, string defaultValue = null)
        {
            string value = null;
            if (Preferences.ContainsKey(key, SharedName))
                value = Preferences.Get(key, defaultValue, SharedName);

            // ?? replaces only null, so a stored empty string is returned as it is, not swapped
            // for defaultValue.
            return value ?? defaultValue;
        }

        /// <summary>
        /// If the key is missing this returns defaultValue, because value starts at it and is
        /// only set when the key exists. The long, double, float and DateTime readers behave the
        /// same way.
        /// </summary>
        private int GetValueOrDefaultInternal(string key, int defaultValue = 0)
        {
            int value = defaultValue;
            if (Preferences.ContainsKey(key, SharedName))
                value = Preferences.Get(key, defaultValue, SharedName);

            return value;
        }

        private long GetValueOrDefaultInternal(string key, long defaultValue = 0)
        {
            long value = defaultValue;
            if (Preferences.ContainsKey(key, SharedName))
                value = Preferences.Get(key, defaultValue, SharedName);

            return value;
        }

        private double GetValueOrDefaultInternal(string key, double defaultValue = 0)
        {
            double value = defaultValue;
            if (Preferences.ContainsKey(key, SharedName))
                value = Preferences.Get(key, defaultValue, SharedName);

            return value;
        }

        private float GetValueOrDefaultInternal(string key, float defaultValue = 0)
        {
            float value = defaultValue;
            if (Preferences.ContainsKey(key, SharedName))
                value = Preferences.Get(key, defaultValue, SharedName);

            return value;
        }

        private DateTime GetValueOrDefaultInternal(string key, DateTime defaultValue = default)
        {
            DateTime value = defaultValue;
            if (Preferences.ContainsKey(key, SharedName))
                value = Preferences.Get(key, defaultValue, SharedName);

            return value;
        }

        private void RemoveInternal(string key)
        {
            // A missing key is a no-op. Any exception from Preferences is caught and written to
            // the console, so callers cannot tell whether the removal succeeded.
            try
            {
                if (Preferences.ContainsKey(key, SharedName))
                    Preferences.Remove(key, SharedName);
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Unable to remove: " + key + " Message: " + Ex.Message);
            }
        }
    }
}
