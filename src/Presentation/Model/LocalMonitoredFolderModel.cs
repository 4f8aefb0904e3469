/*
 * Models a local-drive folder that a file-system source watches. The private constructors mean
 * instances come only from the two factories. The base Commit calls OnCommit, which writes the
 * folder to the configuration as a local one and stores the returned entry as Folder.
 */
using VELNORA.ComponentModel;
using VELNORA.Model;
using Topics.Radical.ComponentModel;

namespace VELNORA.Desktop.Presentation.Model
{
    /// <summary>
    /// A monitored folder on a local drive. It differs from the other folder models only in how it
    /// is added to the configuration.
    /// </summary>
    internal class LocalMonitoredFolderModel : MonitoredFolderModel
    {
        /// <summary>
        /// Has no configuration entry until Commit.
        /// </summary>
        public static LocalMonitoredFolderModel CreateNew(string sourceKey, string fullPath, string name, bool isEnabled, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher)
        {
            return new LocalMonitoredFolderModel(sourceKey, fullPath, name, isEnabled, configuration, dispatcher);
        }

        /// <summary>
        /// Copies the stored path, enabled state and special-folder flag.
        /// </summary>
        public static LocalMonitoredFolderModel LoadExisting(LocalMonitoredFolder folder, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher)
        {
            return new LocalMonitoredFolderModel(folder, configuration, dispatcher);
        }

        private LocalMonitoredFolderModel(string sourceKey, string fullPath, string name, bool isEnabled, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher) : base(sourceKey, fullPath, name, isEnabled, configuration, dispatcher)
        {
        }

        private LocalMonitoredFolderModel(LocalMonitoredFolder folder, IFileSystemSourceConfiguration configuration, IDispatcher dispatcher) : base(folder, configuration, dispatcher)
        {
        }

        /// <summary>
        /// Passes IsSpecialFolder, which stays false for a CreateNew folder because only the base's
        /// loading constructor sets it.
        /// </summary>
        protected override FileSystemMonitoredFolder OnCommit(IFileSystemSourceConfiguration config)
        {
            return config.AddLocalMonitoredFolder(FullPath, IsEnabled, IsSpecialFolder);
        }
    }
}
