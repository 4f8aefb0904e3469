using System;
using System.Globalization;
using System.IO;
using System.Text;
using VELNORA.Helpers;

namespace VELNORA.Sync
{
    /// <summary>
    /// The sync log, sync.log in the log folder (FileSystem.GetCurrentDirectory()): one line per
    /// run step, item and error. It starts again when it passes MaxFileSize.
    /// </summary>
    internal static class SyncLog
    {
        public const string FileName = "sync.log";
        private const long MaxFileSize = 2 * 1024 * 1024;

        private static readonly object writeLock = new object();

        public static void Write(string format, params object[] args)
        {
            var line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}",
                DateTime.Now,
                args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args),
                Environment.NewLine);

            lock (writeLock)
            {
                try
                {
                    var directory = FileSystem.GetCurrentDirectory();
                    Directory.CreateDirectory(directory);
                    var path = Path.Combine(directory, FileName);
                    var mode = File.Exists(path) && new FileInfo(path).Length >= MaxFileSize ? FileMode.Create : FileMode.Append;
                    using (var stream = new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        var bytes = Encoding.UTF8.GetBytes(line);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
