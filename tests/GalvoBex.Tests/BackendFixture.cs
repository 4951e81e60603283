using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace GalvoBex.Tests
{
    // Starts the backend stand-in (stubs/ExchangeBackend) in this process on a free loopback port and points the app
    // at it (GALVOBEX_BACKEND) before any test touches PelbeNoProvider, whose client reads it once.
    static class BackendFixture
    {
        public static string Url { get; private set; }

        [ModuleInitializer]
        internal static void Start()
        {
            var app = ExchangeBackend.Backend.StartAsync("http://127.0.0.1:0",
                Environment.GetEnvironmentVariable("GALVOBEX_REDIS") ?? "127.0.0.1:6379").GetAwaiter().GetResult();
            Url = app.Urls.First() + "/api";
            Environment.SetEnvironmentVariable("GALVOBEX_BACKEND", Url);
        }
    }

    // PelbeNoProvider keeps one logged-in user for the process: tests that log in run in this collection, one at a time.
    [CollectionDefinition("Backend", DisableParallelization = true)]
    public class BackendCollection { }
}
