using System;
using System.Globalization;

namespace VELNORA.Sync
{
    /// <summary>
    /// The sync log, sync.log in the log folder (FileSystem.GetCurrentDirectory()): one line per
    /// run step, item and error, rolled over as the client log is.
    /// </summary>
    internal static class SyncLog
    {
        private static readonly RollingFileTraceListener file = new RollingFileTraceListener("sync.log");

        public static void Write(string format, params object[] args)
        {
            file.Write(string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}",
                DateTime.Now,
                args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args),
                Environment.NewLine));
        }
    }
}
