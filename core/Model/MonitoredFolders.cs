using System;

namespace VELNORA.Model
{
    /// <summary>
    /// A folder a file-system source watches.
    /// </summary>
    public abstract class FileSystemMonitoredFolder
    {
        public string FullPath { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsSpecialFolder { get; set; }
    }

    public class LocalMonitoredFolder : FileSystemMonitoredFolder
    {
    }

    public class NetworkMonitoredFolder : FileSystemMonitoredFolder
    {
    }

    public class RemovableMonitoredFolder : FileSystemMonitoredFolder
    {
    }

    /// <summary>
    /// An Outlook folder a PIM source watches.
    /// </summary>
    public class OutlookMonitoredFolder
    {
        private bool isEnabled;

        public string FolderPath { get; set; }

        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set
            {
                if (this.isEnabled != value)
                {
                    this.isEnabled = value;
                    var changed = this.Changed;
                    if (changed != null)
                    {
                        changed();
                    }
                }
            }
        }

        /// <summary>
        /// Set by the configuration that holds the folder, so a change is saved.
        /// </summary>
        internal Action Changed { get; set; }
    }
}
