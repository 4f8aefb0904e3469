using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VELNORA.ComponentModel;

namespace VELNORA.Model
{
    /// <summary>
    /// One item of a history entry.
    /// </summary>
    public class ActivityItemDetails
    {
        public long EntryId { get; set; }
        public string ItemName { get; set; }
        public string LocalPath { get; set; }
    }

    /// <summary>
    /// A file of a media history entry. When ShowFilesDestinationPath is set, DestinationPath is
    /// where the file sits on the server: under RemoteFolderRoot, at its path relative to the
    /// parent of the local monitored folder that holds it.
    /// </summary>
    public class MediaActivityItemDetails : ActivityItemDetails
    {
        private static readonly object syncRoot = new object();
        private static List<string> localMonitoredFolders = new List<string>();

        public static IApplicationConfiguration Configuration { get; set; }
        public static bool ShowFilesDestinationPath { get; set; }
        public static string RemoteFolderRoot { get; set; }

        public MediaActivityType Type { get; set; }

        public string DestinationPath
        {
            get
            {
                if (!ShowFilesDestinationPath || string.IsNullOrEmpty(this.LocalPath))
                {
                    return null;
                }

                List<string> folders;
                lock (syncRoot)
                {
                    folders = localMonitoredFolders;
                }

                var folder = folders
                    .Where(f => IsUnder(this.LocalPath, f))
                    .OrderByDescending(f => f.Length)
                    .FirstOrDefault();
                if (folder == null)
                {
                    return null;
                }

                var parent = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? string.Empty;
                var relative = this.LocalPath.Substring(parent.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var root = (RemoteFolderRoot ?? string.Empty).TrimEnd('/');
                return root + "/" + relative.Replace('\\', '/');
            }
        }

        /// <summary>
        /// Re-reads the local monitored folders of the file-system sources from Configuration.
        /// </summary>
        public static void RefreshLocalMonitoredFolders()
        {
            var folders = new List<string>();
            var configuration = Configuration;
            if (configuration != null)
            {
                foreach (var key in configuration.Sources)
                {
                    var source = configuration.OpenSourceConfiguration(key) as IFileSystemSourceConfiguration;
                    if (source != null)
                    {
                        folders.AddRange(source.GetLocalMonitoredFolders().Select(f => f.FullPath).Where(p => !string.IsNullOrEmpty(p)));
                    }
                }
            }

            lock (syncRoot)
            {
                localMonitoredFolders = folders;
            }
        }

        private static bool IsUnder(string path, string folder)
        {
            var f = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return path.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(f + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
