// Stand-in for the Radical framework's TraceSource extensions (Topics.Radical.Diagnostics).
using System;
using System.Diagnostics;

namespace Topics.Radical.Diagnostics
{
    public static class TraceSourceExtensions
    {
        public static void Debug(this TraceSource source, string format, params object[] args)
        {
            Trace(source, TraceEventType.Verbose, format, args);
        }

        public static void Information(this TraceSource source, string format, params object[] args)
        {
            Trace(source, TraceEventType.Information, format, args);
        }

        public static void Warning(this TraceSource source, string format, params object[] args)
        {
            Trace(source, TraceEventType.Warning, format, args);
        }

        public static void Error(this TraceSource source, string format, params object[] args)
        {
            Trace(source, TraceEventType.Error, format, args);
        }

        /// <summary>
        /// Writes the message as is (no formatting) followed by the exception.
        /// </summary>
        public static void Error(this TraceSource source, string message, Exception exception)
        {
            source.TraceEvent(TraceEventType.Error, 0, exception == null ? message : message + Environment.NewLine + exception);
        }

        private static void Trace(TraceSource source, TraceEventType type, string format, object[] args)
        {
            // Without arguments the text is not a format string, so braces in it stay as they are.
            if (args == null || args.Length == 0)
            {
                source.TraceEvent(type, 0, format);
            }
            else
            {
                source.TraceEvent(type, 0, format, args);
            }
        }
    }
}
