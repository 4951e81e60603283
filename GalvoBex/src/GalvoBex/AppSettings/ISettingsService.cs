/*
 * Declares get-with-default, add-or-update and remove operations on string-keyed settings, with
 * overloads for bool and string values.
 */
namespace GalvoBex.AppSettings
{
    public interface ISettingsService
    {
        bool GetValueOrDefault(string key, bool defaultValue);

        string GetValueOrDefault(string key, string defaultValue);

        void AddOrUpdateValue(string key, bool value);

        void AddOrUpdateValue(string key, string value);

        void RemoveValue(string key);
    }
}
