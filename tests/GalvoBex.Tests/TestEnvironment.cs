using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace GalvoBex.Tests
{
    // Points the app's settings at this machine before any of its static members are touched.
    static class TestEnvironment
    {
        [ModuleInitializer]
        internal static void Init()
        {
            if (Environment.GetEnvironmentVariable("GALVOBEX_REDIS") == null)
                Environment.SetEnvironmentVariable("GALVOBEX_REDIS", "127.0.0.1:6379");
            Environment.SetEnvironmentVariable("XAMARIN_ESSENTIALS_PREFERENCES", Path.Combine(Path.GetTempPath(), $"galvobex-tests-{Guid.NewGuid():N}.json"));
        }
    }
}
