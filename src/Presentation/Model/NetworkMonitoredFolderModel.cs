/*
 * Model for a monitored folder on a network location. CreateNew builds it from raw values and
 * LoadExisting wraps a stored NetworkMonitoredFolder. The constructors are private, so these two
 * factories are the only way to create one. All state lives in MonitoredFolderModel; this class
 * only decides which configuration call records the folder.
 */
using VELNORA.ComponentModel;
using VELNORA.Model;
using Topics.Radical.ComponentModel;

namespace VELNORA.Desktop.Presentation.Model
{
    internal class NetworkMonitoredFolderModel : MonitoredFolderModel
    {
        public static NetworkMonitoredFolderModel CreateNew(string sourceKey, string fullPath, string name, bool isEnabled, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher)
        {
            return new NetworkMonitoredFolderModel(sourceKey, fullPath, name, isEnabled, configuration, dispatcher);
        }

        public static NetworkMonitoredFolderModel LoadExisting(NetworkMonitoredFolder folder, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher)
        {
            return new NetworkMonitoredFolderModel(folder, configuration, dispatcher);
        }

        private NetworkMonitoredFolderModel(string sourceKey, string fullPath, string name, bool isEnabled, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher) : base(sourceKey, fullPath, name, isEnabled, configuration, dispatcher)
        { 
        }

        private NetworkMonitoredFolderModel(NetworkMonitoredFolder folder, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher) : base(folder, configuration, dispatcher)
        { 
        }

        /// <summary>
        /// Registers the folder as a network folder using the model's current path, enabled flag
        /// and special-folder flag, and hands the stored entry back to the base class.
        /// </summary>
        protected override FileSystemMonitoredFolder OnCommit(IFileSystemSourceConfiguration config)
        {
            return config.AddNetworkMonitoredFolder(FullPath, IsEnabled, IsSpecialFolder);
        }
    }
}
