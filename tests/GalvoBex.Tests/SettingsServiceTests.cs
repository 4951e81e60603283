/*
 * SettingsService keeps values under a shared name: a second instance built with the same name
 * reads what the first one wrote, while another name sees nothing. Each test builds a fresh GUID
 * name, so values left by other tests or earlier runs can't reach it. Missing or deleted keys give
 * back the default the caller passes, for each value type tried.
 */
using System;
using GalvoBex.AppSettings;
using Xunit;

namespace GalvoBex.Tests
{
    public class SettingsServiceTests
    {
        [Fact]
        public void ValueIsReadBackUnderTheSameSharedNameOnly()
        {
            var name = $"test-{Guid.NewGuid():N}";
            new SettingsService(name).AddOrUpdateValue("Login", "alice");
            Assert.Equal("alice", new SettingsService(name).GetValueOrDefault("Login", "none"));
            Assert.Equal("none", new SettingsService(name + "-other").GetValueOrDefault("Login", "none"));
        }

        [Fact]
        public void MissingKeysGiveTheCallersDefault()
        {
            var settings = new SettingsService($"test-{Guid.NewGuid():N}");
            // Each default has a different type (bool, int, double and DateTime), so each value
            // type is read back on a missing key.
            Assert.True(settings.GetValueOrDefault("flag", true));
            Assert.Equal(7, settings.GetValueOrDefault("count", 7));
            Assert.Equal(2.5, settings.GetValueOrDefault("ratio", 2.5));
            var when = new DateTime(2026, 1, 2);
            Assert.Equal(when, settings.GetValueOrDefault("when", when));
        }

        [Fact]
        public void NullStringAndRemoveDeleteTheKey()
        {
            var settings = new SettingsService($"test-{Guid.NewGuid():N}");
            settings.AddOrUpdateValue("Password", "secret");
            // Storing a null string deletes the key, so the read below falls back to the caller's
            // default.
            settings.AddOrUpdateValue("Password", (string)null);
            Assert.Equal("x", settings.GetValueOrDefault("Password", "x"));
            settings.AddOrUpdateValue("count", 3);
            // RemoveValue deletes a stored int the same way.
            settings.RemoveValue("count");
            Assert.Equal(5, settings.GetValueOrDefault("count", 5));
        }
    }
}
