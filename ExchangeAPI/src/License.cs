using System;
using System.IO;

namespace ExchangeAPI
{
    /// <summary>
    /// The licence the product holds: the file named by EXCHANGEAPI_LICENSE, else ExchangeAPI.lic
    /// beside the library. None ships with this project.
    /// </summary>
    public static class License
    {
        public static string Path =>
            Environment.GetEnvironmentVariable("EXCHANGEAPI_LICENSE") ?? System.IO.Path.Combine(AppContext.BaseDirectory, "ExchangeAPI.lic");

        /// <summary>A stable hash (FNV-1a) of the licence text; 0 without a licence.</summary>
        public static int HashCode
        {
            get
            {
                if (!File.Exists(Path))
                    return 0;
                unchecked
                {
                    var hash = (int)2166136261;
                    foreach (var c in File.ReadAllText(Path).Trim())
                        hash = (hash ^ c) * 16777619;
                    return hash;
                }
            }
        }
    }
}
