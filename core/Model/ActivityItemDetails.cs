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
    /// where the file is on the server: its item path under RemoteFolderRoot, or none when the
    /// file was not sent.
    /// </summary>
    public class MediaActivityItemDetails : ActivityItemDetails
    {
        public static IApplicationConfiguration Configuration { get; set; }
        public static bool ShowFilesDestinationPath { get; set; }
        public static string RemoteFolderRoot { get; set; }

        public MediaActivityType Type { get; set; }

        /// <summary>
        /// The path the sync sent or fetched the file under; null when it was not sent.
        /// </summary>
        public string ItemPath { get; set; }

        public string DestinationPath
        {
            get
            {
                if (!ShowFilesDestinationPath || string.IsNullOrEmpty(this.ItemPath))
                {
                    return null;
                }

                var root = (RemoteFolderRoot ?? string.Empty).TrimEnd('/');
                return root + "/" + this.ItemPath;
            }
        }

        /// <summary>
        /// The history view calls this before each load; the destination paths are kept with the
        /// items, so there is nothing to re-read.
        /// </summary>
        public static void RefreshLocalMonitoredFolders()
        {
        }
    }
}
