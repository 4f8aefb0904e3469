/*
 * Sends the program's trace output to one size-capped log file with numbered archives.
 * GetDefaultSource builds a single shared TraceSource on first use, with a
 * RollingFileTraceListener as its only listener. Every event or write on that listener ends in
 * Append. Append rolls the file over when it is full, then appends UTF-8 text under a per-listener
 * lock. I/O and access errors during a write are swallowed, and the entry is lost.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using VELNORA.Helpers;

namespace VELNORA
{
    /// <summary>
    /// Gives the trace source the program's logs go to: client.log in the log folder
    /// (FileSystem.GetCurrentDirectory()), rolled over to client00.log ... client04.log.
    /// </summary>
    public static class Tracing
    {
        private static readonly object syncRoot = new object();
        private static TraceSource defaultSource;

        public static TraceSource GetDefaultSource()
        {
            // The lock makes the null check and the creation happen once even under concurrent
            // first calls, so every caller shares one source and one listener.
            lock (syncRoot)
            {
                if (defaultSource == null)
                {
                    var source = new TraceSource("VELNORA", SourceLevels.All);
                    // Removing the "Default" listener leaves the rolling file as the only output;
                    // SourceLevels.All lets every event type through.
                    source.Listeners.Remove("Default");
                    source.Listeners.Add(new RollingFileTraceListener("client.log"));
                    defaultSource = source;
                }

                return defaultSource;
            }
        }
    }

    /// <summary>
    /// Writes one line per event to its file in the log folder (e.g. client.log); when the file passes
    /// MaxFileSize it becomes client00.log, the older ones move up one number and client04.log is dropped.
    /// </summary>
    internal class RollingFileTraceListener : TraceListener
    {
        /// <summary>
        /// Archive indexes run from 0 to ArchiveCount-1, giving the suffixes 00 through 04.
        /// </summary>
        private const int ArchiveCount = 5;
        /// <summary>
        /// This is 2,097,152 bytes. Size is checked before each append, so the live file can exceed
        /// it by up to one entry.
        /// </summary>
        private const long MaxFileSize = 2 * 1024 * 1024;

        private readonly object writeLock = new object();
        private readonly string fileName;

        public RollingFileTraceListener(string fileName)
        {
            this.fileName = fileName;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            this.WriteEntry(eventType, message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // With no arguments the format string is written unchanged, so a plain message
            // containing braces is not passed to string.Format.
            this.WriteEntry(eventType, args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public override void Write(string message)
        {
            this.Append(message);
        }

        public override void WriteLine(string message)
        {
            this.Append(message + Environment.NewLine);
        }

        private void WriteEntry(TraceEventType eventType, string message)
        {
            // The timestamp is local time to the millisecond, followed by the event type name and
            // the managed thread id. Formatting uses the invariant culture, so the layout does not
            // change with the user's locale.
            var line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}{4}",
                DateTime.Now,
                eventType,
                Thread.CurrentThread.ManagedThreadId,
                message,
                Environment.NewLine);
            this.Append(line);
        }

        /// <summary>
        /// Opens, appends and closes, so the file is never held open (others can copy it).
        /// A log that cannot be written is skipped.
        /// </summary>
        private void Append(string text)
        {
            // The lock serializes rollover and writing within this listener instance only.
            lock (this.writeLock)
            {
                try
                {
                    var directory = FileSystem.GetCurrentDirectory();
                    Directory.CreateDirectory(directory);
                    var path = Path.Combine(directory, this.fileName);
                    var info = new FileInfo(path);
                    if (info.Exists && info.Length >= MaxFileSize)
                    {
                        this.Roll(directory, path);
                    }

                    // FileMode.Append creates the file if it is missing. The sharing flags let
                    // other processes read or delete it while it is open.
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        var bytes = Encoding.UTF8.GetBytes(text);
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

        private void Roll(string directory, string path)
        {
            // For fileName "client.log" and i = 3, this yields client03.log in the same folder.
            Func<int, string> archive = i => Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "{0}{1:00}{2}", Path.GetFileNameWithoutExtension(this.fileName), i, Path.GetExtension(this.fileName)));
            var oldest = archive(ArchiveCount - 1);
            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }

            // Walking from the highest index down frees each target before it is used: 03 moves to
            // 04 (freed by the delete), then 02 to 03, down to 00 to 01.
            for (int i = ArchiveCount - 2; i >= 0; i--)
            {
                if (File.Exists(archive(i)))
                {
                    File.Move(archive(i), archive(i + 1));
                }
            }

            // If any delete or move throws an IOException, Append drops this entry, and the next
            // append tries the roll again.
            File.Move(path, archive(0));
        }
    }
}
