using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace ExchangeAPI.Tests
{
    /// <summary>Points the Betfair settings at the stand-in, which it starts in this process on a free loopback port.</summary>
    static class BetfairStandIn
    {
        static readonly Lazy<object> Server = new Lazy<object>(() => BetfairServer.StandIn.Start(Url));
        static string Url;

        [ModuleInitializer]
        internal static void Init()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            Environment.SetEnvironmentVariable("BETFAIR_BETTING_URL", Url + "/exchange/betting");
            Environment.SetEnvironmentVariable("BETFAIR_ACCOUNT_URL", Url + "/exchange/account");
            Environment.SetEnvironmentVariable("BETFAIR_IDENTITY_URL", Url + "/api");
            Environment.SetEnvironmentVariable("BETFAIR_LIVESCORE_URL", Url + "/inplayservice/v1");
        }

        /// <summary>A provider logged in as the user; errors go to the list when one is given, else they throw.</summary>
        internal static BetfairProvider Login(string user = "alice", string password = "secret", List<string> errors = null, string appKey = "demo-app-key")
        {
            _ = Server.Value;
            var betfair = errors == null ? new BetfairProvider() : new BetfairProvider((code, message) => errors.Add(message));
            betfair.Login(user, password, appKey);
            return betfair;
        }
    }
}
