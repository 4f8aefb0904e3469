using System;
using System.IO;
using System.Linq;
using VELNORA.ComponentModel;
using VELNORA.Model;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.ChangeTracking;
using Topics.Radical.Windows.Presentation;

namespace VELNORA.Desktop.Presentation.Model
{
    /// <summary>
    /// A folder a file-system source watches, as the settings pages edit it. Edits stay in the
    /// model until Commit writes the folder to its source configuration.
    /// </summary>
    abstract class MonitoredFolderModel : AbstractMementoViewModel
    {
        private readonly IFileSystemSourceConfiguration configuration;

        /// <summary>
        /// A folder the user has just chosen; it has no entry in the configuration until Commit.
        /// </summary>
        protected MonitoredFolderModel(string sourceKey, string fullPath, string name, bool isEnabled, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher)
            : base(ChangeTrackingRegistration.Tree)
        {
            this.configuration = configuration;
            this.SourceKey = sourceKey;
            this.FullPath = fullPath;
            this.Name = name;
            this.IsExisting = Directory.Exists(fullPath);

            this.SetInitialPropertyValue(() => IsEnabled, isEnabled)
                .OnChanged(e => this.OnIsEnabledChanged());
        }

        /// <summary>
        /// A folder already stored in the configuration.
        /// </summary>
        protected MonitoredFolderModel(FileSystemMonitoredFolder folder, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher)
            : this(configuration.Key, folder.FullPath, GetName(folder.FullPath), folder.IsEnabled, configuration, dispatcher)
        {
            this.Folder = folder;
            this.IsSpecialFolder = folder.IsSpecialFolder;
        }

        public event EventHandler IsEnabledChanged;

        /// <summary>
        /// The configuration's entry for this folder; null until a new folder is committed.
        /// </summary>
        public FileSystemMonitoredFolder Folder { get; private set; }

        public string SourceKey { get; private set; }

        public string FullPath { get; private set; }

        public string Name { get; private set; }

        public bool IsExisting { get; private set; }

        public bool IsSpecialFolder { get; private set; }

        public bool IsEnabled
        {
            get { return this.GetPropertyValue(() => IsEnabled); }
            set { this.SetPropertyValue(() => IsEnabled, value); }
        }

        /// <summary>
        /// Writes the folder to the configuration, which adds it or updates the entry with the
        /// same path.
        /// </summary>
        public void Commit()
        {
            this.Folder = this.OnCommit(this.configuration);
        }

        /// <summary>
        /// Adds the folder to the configuration as its kind of folder and returns the entry.
        /// </summary>
        protected abstract FileSystemMonitoredFolder OnCommit(IFileSystemSourceConfiguration config);

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                this.IsEnabledChanged = null;
            }
        }

        private void OnIsEnabledChanged()
        {
            var handler = this.IsEnabledChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The last segment of the path, e.g. "C:\Users\Me\Pictures" gives "Pictures".
        /// </summary>
        private static string GetName(string fullPath)
        {
            return (fullPath ?? string.Empty).TrimEnd('\\', '/').Split('\\', '/').Last();
        }
    }
}
