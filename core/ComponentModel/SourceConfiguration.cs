/*
 * Typed views over one SourceState that belongs to an ApplicationConfiguration. Getters read the
 * state directly. Every setter and every list edit goes through owner.Change with a lambda, and
 * the folder lists are copied inside owner.Read. FileSystemSourceConfiguration keeps three folder
 * lists that match entries by path, and PimSourceConfiguration keeps one Outlook folder and passes
 * edits made on that folder object back through the owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELNORA.Model;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// A source of ApplicationConfiguration; every change is written to its file.
    /// </summary>
    internal abstract class SourceConfiguration : ISourceConfiguration
    {
        /// <summary>
        /// All writes go through this owner's Change, which the class summary says writes the
        /// change to the file.
        /// </summary>
        protected readonly ApplicationConfiguration owner;
        /// <summary>
        /// The Change lambdas mutate this object and ignore the s argument they receive.
        /// </summary>
        protected readonly SourceState state;

        protected SourceConfiguration(ApplicationConfiguration owner, SourceState state)
        {
            this.owner = owner;
            this.state = state;
        }

        public string Key
        {
            get { return this.state.Key; }
        }

        public SyncBehaviors SyncBehavior
        {
            get { return this.state.SyncBehavior; }
            set { this.owner.Change(s => this.state.SyncBehavior = value); }
        }

        /// <summary>UTC time of the source's last successful sync.</summary>
        public DateTime? LastUpdate
        {
            get { return this.state.LastUpdate; }
            set { this.owner.Change(s => this.state.LastUpdate = value); }
        }

        public bool HasError
        {
            // Any value other than SourceErrors.None counts as an error.
            get { return this.state.LastError != SourceErrors.None; }
        }

        public SourceErrors LastError
        {
            get { return this.state.LastError; }
        }

        /// <summary>
        /// There is no separate reset; SetError(SourceErrors.None) makes HasError false again.
        /// </summary>
        public void SetError(SourceErrors error)
        {
            this.owner.Change(s => this.state.LastError = error);
        }
    }

    internal class FileSystemSourceConfiguration : SourceConfiguration, IFileSystemSourceConfiguration
    {
        public FileSystemSourceConfiguration(ApplicationConfiguration owner, SourceState state)
            : base(owner, state)
        {
        }

        /// <summary>
        /// Read-only here; this class gives no way to change the direction.
        /// </summary>
        public SyncDirections SyncDirection
        {
            get { return this.state.SyncDirection; }
        }

        public string DownloadDirectory
        {
            get { return this.state.DownloadDirectory; }
            set { this.owner.Change(s => this.state.DownloadDirectory = value); }
        }

        /// <summary>"1" when the server's items are kept in the offline folder, else "0".</summary>
        public string OfflineFolderEnabled
        {
            get { return this.state.OfflineFolderEnabled; }
            set { this.owner.Change(s => this.state.OfflineFolderEnabled = value); }
        }

        /// <summary>The largest item uploaded, in bytes.</summary>
        public long SyncItemMaxSize
        {
            get { return this.state.SyncItemMaxSize; }
            set { this.owner.Change(s => this.state.SyncItemMaxSize = value); }
        }

        public IEnumerable<LocalMonitoredFolder> GetLocalMonitoredFolders()
        {
            // ToList builds a new list, so later adds or removes do not change what the caller
            // holds; the folder objects in it are the stored ones, not copies.
            return this.owner.Read(() => this.state.LocalFolders.ToList());
        }

        public IEnumerable<NetworkMonitoredFolder> GetNetworkMonitoredFolders()
        {
            return this.owner.Read(() => this.state.NetworkFolders.ToList());
        }

        public IEnumerable<RemovableMonitoredFolder> GetRemovableMonitoredFolders()
        {
            return this.owner.Read(() => this.state.RemovableFolders.ToList());
        }

        /// <summary>
        /// On a path that is already stored, the given flags overwrite the stored folder's flags
        /// and no second entry is added.
        /// </summary>
        public LocalMonitoredFolder AddLocalMonitoredFolder(string fullPath, bool isEnabled, bool isSpecialFolder)
        {
            return this.Add(this.state.LocalFolders, fullPath, isEnabled, isSpecialFolder);
        }

        public NetworkMonitoredFolder AddNetworkMonitoredFolder(string fullPath, bool isEnabled, bool isSpecialFolder)
        {
            return this.Add(this.state.NetworkFolders, fullPath, isEnabled, isSpecialFolder);
        }

        public RemovableMonitoredFolder AddRemovableMonitoredFolder(string fullPath, bool isEnabled, bool isSpecialFolder)
        {
            return this.Add(this.state.RemovableFolders, fullPath, isEnabled, isSpecialFolder);
        }

        /// <summary>
        /// Removes the folder with the same kind and path.
        /// </summary>
        public void RemoveMonitoredFolder(FileSystemMonitoredFolder folder)
        {
            // A null folder is ignored rather than rejected.
            if (folder == null)
            {
                return;
            }

            this.owner.Change(s =>
            {
                // The runtime type picks the list, and only the path is compared, so the passed
                // object need not be the stored instance; a subtype matching none of the three
                // checks removes nothing.
                if (folder is LocalMonitoredFolder)
                {
                    // RemoveAll drops every match, so if both "C:\Data" and "c:\data\" are stored,
                    // both are removed.
                    this.state.LocalFolders.RemoveAll(f => SamePath(f.FullPath, folder.FullPath));
                }
                else if (folder is NetworkMonitoredFolder)
                {
                    this.state.NetworkFolders.RemoveAll(f => SamePath(f.FullPath, folder.FullPath));
                }
                else if (folder is RemovableMonitoredFolder)
                {
                    this.state.RemovableFolders.RemoveAll(f => SamePath(f.FullPath, folder.FullPath));
                }
            });
        }

        /// <summary>
        /// Adds the folder, or updates the one with the same path, and returns the stored one.
        /// </summary>
        private T Add<T>(List<T> folders, string fullPath, bool isEnabled, bool isSpecialFolder) where T : FileSystemMonitoredFolder, new()
        {
            // Assigned inside the lambda and returned after Change, so this method relies on
            // Change running the lambda before it returns.
            T result = null;
            this.owner.Change(s =>
            {
                // A match keeps its stored spelling: adding "d:\photos\" when "D:\Photos" is
                // stored updates that entry, and its FullPath stays "D:\Photos".
                result = folders.FirstOrDefault(f => SamePath(f.FullPath, fullPath));
                if (result == null)
                {
                    // The new() constraint lets one method create any of the three folder kinds.
                    result = new T { FullPath = fullPath };
                    folders.Add(result);
                }

                result.IsEnabled = isEnabled;
                result.IsSpecialFolder = isSpecialFolder;
            });
            return result;
        }

        /// <summary>
        /// Only trailing slashes, backslashes and spaces are trimmed, and case is ignored:
        /// "C:\Music\ " equals "c:\music", and null equals the empty string.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            var trim = new[] { '\\', '/', ' ' };
            return string.Equals((a ?? string.Empty).TrimEnd(trim), (b ?? string.Empty).TrimEnd(trim), StringComparison.OrdinalIgnoreCase);
        }
    }

    internal class PimSourceConfiguration : SourceConfiguration, IPimSourceConfiguration
    {
        public PimSourceConfiguration(ApplicationConfiguration owner, SourceState state)
            : base(owner, state)
        {
            // Folders loaded with the state get the change callback here; a folder created in the
            // FolderPath setter gets it there.
            foreach (var folder in this.state.OutlookFolders)
            {
                // Assignment, not +=, so each folder carries only this instance's handler.
                folder.Changed = this.OnFolderChanged;
            }
        }

        /// <summary>
        /// The Outlook folder synced; setting it makes it the one monitored folder.
        /// </summary>
        public string FolderPath
        {
            get { return this.state.FolderPath; }
            set
            {
                this.owner.Change(s =>
                {
                    this.state.FolderPath = value;
                    // Looked up before Clear so that a folder already stored with this path
                    // (ignoring case) is kept with its IsEnabled and other settings.
                    var existing = this.state.OutlookFolders.FirstOrDefault(f => string.Equals(f.FolderPath, value, StringComparison.OrdinalIgnoreCase));
                    // At most one folder remains: with folders A and B stored, setting B leaves
                    // only B, and a null, empty or whitespace value leaves none while FolderPath
                    // still stores the value.
                    this.state.OutlookFolders.Clear();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // A new folder is enabled only when SyncBehavior is Active at the moment
                        // of the change; later changes to SyncBehavior do not update it.
                        var folder = existing ?? new OutlookMonitoredFolder { FolderPath = value, IsEnabled = this.state.SyncBehavior == SyncBehaviors.Active };
                        folder.Changed = this.OnFolderChanged;
                        this.state.OutlookFolders.Add(folder);
                    }
                });
            }
        }

        public bool IncludeSubfolders
        {
            get { return this.state.IncludeSubfolders; }
            set { this.owner.Change(s => this.state.IncludeSubfolders = value); }
        }

        public IEnumerable<OutlookMonitoredFolder> GetOutlookMonitoredFolders()
        {
            return this.owner.Read(() => this.state.OutlookFolders.ToList());
        }

        private void OnFolderChanged()
        {
            // An empty change that stores nothing itself, but routes an edit made on a folder
            // object through Change like any other setting.
            this.owner.Change(s => { });
        }
    }
}
