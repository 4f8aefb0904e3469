/*
 * Model for a monitored folder on removable storage. CreateNew builds it from raw values and
 * LoadExisting wraps a stored RemovableMonitoredFolder. The constructors are private, so these two
 * factories are the only way to create one. All state lives in MonitoredFolderModel; this class
 * only picks the configuration call that stores the folder.
 */
using VELNORA.ComponentModel;
using VELNORA.Model;
using Topics.Radical.ComponentModel;

namespace VELNORA.Desktop.Presentation.Model
{
    internal class RemovableMonitoredFolderModel : MonitoredFolderModel
    {
        public static RemovableMonitoredFolderModel CreateNew(string sourceKey, string fullPath, string name, bool isEnabled, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher)
        {
            return new RemovableMonitoredFolderModel(sourceKey, fullPath, name, isEnabled, configuration, dispatcher);
        }

        public static RemovableMonitoredFolderModel LoadExisting(RemovableMonitoredFolder folder, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher)
        {
            return new RemovableMonitoredFolderModel(folder, configuration, dispatcher);
        }

        private RemovableMonitoredFolderModel(string sourceKey, string fullPath, string name, bool isEnabled, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher) : base(sourceKey, fullPath, name, isEnabled, configuration, dispatcher)
        { 
        }

        private RemovableMonitoredFolderModel(RemovableMonitoredFolder folder, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher) : base(folder, configuration, dispatcher)
        { 
        }

        /// <summary>
        /// Registers the folder as removable using the model's current path, enabled flag and
        /// special-folder flag, and returns the stored entry to the base class.
        /// </summary>
        protected override FileSystemMonitoredFolder OnCommit(IFileSystemSourceConfiguration config)
        {
            return config.AddRemovableMonitoredFolder(FullPath, IsEnabled, IsSpecialFolder);
        }
    }
}
