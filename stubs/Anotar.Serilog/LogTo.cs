// Stands in for Anotar.Serilog's LogTo: its static calls write through Serilog's static Log,
// tagged with the calling type as Anotar's woven calls are.
using System;
using System.Diagnostics;
using Serilog;
using Serilog.Events;

namespace Anotar.Serilog
{
    public static class LogTo
    {
        public static void Debug(string message, params object[] args) => Write(LogEventLevel.Debug, null, message, args);
        public static void Information(string message, params object[] args) => Write(LogEventLevel.Information, null, message, args);
        public static void Verbose(Exception exception, string message, params object[] args) => Write(LogEventLevel.Verbose, exception, message, args);
        public static void Error(Exception exception, string message, params object[] args) => Write(LogEventLevel.Error, exception, message, args);

        private static void Write(LogEventLevel level, Exception exception, string message, object[] args)
        {
            // Finds the caller at run time, two frames above Write; Anotar's weaving fixes it at
            // build time instead.
            var caller = new StackFrame(2).GetMethod();
            var logger = caller?.DeclaringType == null ? Log.Logger : Log.ForContext(caller.DeclaringType);
            if (logger.IsEnabled(level))
                logger.ForContext("MethodName", caller?.Name).Write(level, exception, message, args);
        }
    }
}
