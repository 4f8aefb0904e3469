using System;
using System.Collections.Generic;
using VELNORA.Model;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The settings of one sync source.
    /// </summary>
    public interface ISourceConfiguration
    {
        string Key { get; }
        SyncBehaviors SyncBehavior { get; set; }
        DateTime? LastUpdate { get; set; }
        bool HasError { get; }
        SourceErrors LastError { get; }
        void SetError(SourceErrors error);
    }

    /// <summary>
    /// The wrapper of every source whose stored IsFileSystem is true.
    /// </summary>
    public interface IFileSystemSourceConfiguration : ISourceConfiguration
    {
        SyncDirections SyncDirection { get; }
        string DownloadDirectory { get; set; }
        string OfflineFolderEnabled { get; set; }
        long SyncItemMaxSize { get; set; }

        /// <summary>
        /// Log headers list these three kinds in this order.
        /// </summary>
        IEnumerable<LocalMonitoredFolder> GetLocalMonitoredFolders();
        IEnumerable<NetworkMonitoredFolder> GetNetworkMonitoredFolders();
        IEnumerable<RemovableMonitoredFolder> GetRemovableMonitoredFolders();
        LocalMonitoredFolder AddLocalMonitoredFolder(string fullPath, bool isEnabled, bool isSpecialFolder);
        NetworkMonitoredFolder AddNetworkMonitoredFolder(string fullPath, bool isEnabled, bool isSpecialFolder);
        RemovableMonitoredFolder AddRemovableMonitoredFolder(string fullPath, bool isEnabled, bool isSpecialFolder);
        void RemoveMonitoredFolder(FileSystemMonitoredFolder folder);
    }

    /// <summary>
    /// The wrapper of every source whose stored IsFileSystem is false.
    /// </summary>
    public interface IPimSourceConfiguration : ISourceConfiguration
    {
        string FolderPath { get; set; }
        bool IncludeSubfolders { get; set; }
        IEnumerable<OutlookMonitoredFolder> GetOutlookMonitoredFolders();
    }
}
