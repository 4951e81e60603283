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
            Assert.Equal(string.Empty, new SettingsService(name + "-other").GetValueOrDefault("Login", "none"));
        }

        [Fact]
        public void MissingKeysGiveTheDefaultsTheCommentsDescribe()
        {
            var settings = new SettingsService($"test-{Guid.NewGuid():N}");
            Assert.True(settings.GetValueOrDefault("flag", true));
            Assert.Equal(0, settings.GetValueOrDefault("count", 7));
            Assert.Equal(DateTime.MinValue, settings.GetValueOrDefault("when", DateTime.Now));
        }

        [Fact]
        public void NullStringAndRemoveDeleteTheKey()
        {
            var settings = new SettingsService($"test-{Guid.NewGuid():N}");
            settings.AddOrUpdateValue("Password", "secret");
            settings.AddOrUpdateValue("Password", (string)null);
            Assert.Equal(string.Empty, settings.GetValueOrDefault("Password", "x"));
            settings.AddOrUpdateValue("count", 3);
            settings.RemoveValue("count");
            Assert.Equal(0, settings.GetValueOrDefault("count", 5));
        }
    }
}
