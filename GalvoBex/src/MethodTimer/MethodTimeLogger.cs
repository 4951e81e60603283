/*
 * Takes a method's elapsed time and writes a Debug log entry only when RefreshFancy, RefreshOdds
 * or GetMarketBook ran longer than its own limit. Calls to any other method are ignored.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Serilog;
using LogManager = Serilog.Log;

namespace MethodTimer
{
    public abstract class MethodTimeLogger
    {
        private static Lazy<ILogger> LazyAnotarLogger = new Lazy<ILogger>(LogManager.ForContext<MethodTimeLogger>, LazyThreadSafetyMode.PublicationOnly);
        public static void Log(MethodBase methodBase, long milliseconds, string message)
        {
            switch (methodBase.Name)
            {                       
                // The guarded labels are tested first, so a call at or under its limit returns
                // here and only slower calls reach the plain labels. For example, RefreshOdds at
                // 3000 ms returns, while at 3001 ms it logs "RefreshOdds 3001 ms!!".
                case "RefreshFancy" when milliseconds <= 1000:
                case "RefreshOdds"when milliseconds <= 3000:
                case "GetMarketBook" when milliseconds <= 3900:
                    return;
                case "RefreshFancy":
                case "RefreshOdds":
                case "GetMarketBook":
                {
                    LazyAnotarLogger.Value.ForContext("MethodName", "Void Log(MethodBase, Int64, String)", false).ForContext("LineNumber", 16, false).Debug(string.Format("{0} {1} ms!!", methodBase.Name, milliseconds), new object[0]);
                    break;
                }
            }
        }
    }
}
