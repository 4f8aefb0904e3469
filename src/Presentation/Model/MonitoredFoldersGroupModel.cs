/*
 * Presents several monitored folder models that share one group key as a single row. Name, path,
 * tooltip and special-folder flag come from the first folder. IsExisting requires every folder to
 * exist, and IsEnabled is tri-state: true when all folders are enabled, null when some are, false
 * when none. Setting IsEnabled to a definite value pushes it to every folder, and each folder's
 * IsEnabledChanged event re-evaluates the group through the dispatcher, so state flows both ways.
 * The group also hands its change-tracking memento to its folders and disposes them with itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Properties;
using VELNORA.Desktop.Resources.Localization;
using VELNORA.Messaging;
using VELNORA.Model;
using Topics.Radical;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.ChangeTracking;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Linq;
using Topics.Radical.Model;
using Topics.Radical.Windows.Presentation;
using System.Windows.Threading;

namespace VELNORA.Desktop.Presentation.Model
{
    class MonitoredFoldersGroupModel : AbstractMementoViewModel
    {
        private readonly IDispatcher dispatcher;
        private readonly IApplicationConfiguration appSettings;
        /// <summary>
        /// One instance is shared by every group and exposed through the Localization property.
        /// </summary>
        private static FoldersSettings _localization = new FoldersSettings();
        public MonitoredFoldersGroupModel(
            string groupKey,
            IEnumerable<MonitoredFolderModel> group,
            IDispatcher dispatcher,
            IApplicationConfiguration appSettings)
            : base(ChangeTrackingRegistration.Tree)
        {
            this.GroupKey = groupKey;            
            this.Folders = group;
            this.dispatcher = dispatcher;
            this.appSettings = appSettings;

            // Any folder's change re-evaluates the group through the dispatcher, since a folder
            // may raise IsEnabledChanged off the UI thread; IsExisting is the aggregate used at
            // start.
            this.Folders.ForEach(f =>
            {
                f.IsEnabledChanged += (s, e) =>
                {
                    this.dispatcher.Dispatch(() =>
                        {
                            this.IsEnabled = this.EvaluateIsEnabledValue();
                            this.IsExisting = this.Folders.All(g => g.IsExisting);
                        });
                };
            });

            // The group needs at least one folder: First throws on an empty sequence.
            var representative = this.Folders.First();

            this.SetInitialPropertyValue(() => Name, representative.Name);
            this.SetInitialPropertyValue(() => FullPath, representative.FullPath);
            this.SetInitialPropertyValue(() => IsExisting, group.All(g => g.IsExisting));
            this.SetInitialPropertyValue(() => ToolTip, representative.FullPath);
            // Until IsEnabled is set, its value is computed from the folders. On a change, a
            // definite value is copied to every folder, while null (mixed) leaves the folders as
            // they are.
            this.GetPropertyMetadata(() => IsEnabled)
                .WithDefaultValue(() => this.EvaluateIsEnabledValue())
                .OnChanged(pvc =>
                {
                    if (pvc.NewValue.HasValue)
                    {
                        Folders.ForEach(f => f.IsEnabled = pvc.NewValue.Value);
                    }
                });

            this.IsSpecialFolder = representative.IsSpecialFolder;

            // Trailing backslashes and spaces are trimmed from both paths, so "C:\Media\ " and
            // "C:\Media" compare equal; otherwise the comparison is exact and case-sensitive.
            var charsToTrim = new[] { '\\', ' ' };

            if (this.FullPath.TrimEnd(charsToTrim) == appSettings.MagicFolderPath.TrimEnd(charsToTrim))
            {
                this.IsMagicFolder = true;
            }
        }

        /// <summary>
        /// Example: three folders with two enabled give null, all three enabled give true, none
        /// enabled gives false.
        /// </summary>
        private bool? EvaluateIsEnabledValue()
        {
            bool? result = false;

            if (this.Folders.All(f => f.IsEnabled))
            {
                result = true;
            }
            else if (this.Folders.Any(f => f.IsEnabled))
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Recomputes IsEnabled from the folders' current states, the same step the folder change
        /// handler runs on the dispatcher.
        /// </summary>
        public void EnsureIsEnabledValue()
        {
            this.IsEnabled = this.EvaluateIsEnabledValue();
        }

        /// <summary>
        /// Folders is set to null after its members are disposed, so a second call skips disposing
        /// them again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (Folders != null)
            {
                Folders.ForEach(f => f.Dispose());
                Folders = null;
            }
        }

        /// <summary>
        /// Folders that implement IMemento are attached to the group's change-tracking service so
        /// their edits are tracked together; other folders are skipped.
        /// </summary>
        protected override void OnMementoChanged(IChangeTrackingService newMemento, IChangeTrackingService oldMemmento)
        {
            base.OnMementoChanged(newMemento, oldMemmento);
            foreach (var member in Folders.OfType<IMemento>())
            {
                member.Memento = newMemento;
            }
        }

        public FoldersSettings Localization
        {
            get
            {
                return _localization;
            }
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public string Name
        {
            get
            {
                return this.GetPropertyValue(() => Name);
            }
            private set
            {
                this.SetPropertyValue(() => Name, value);
            }
        }

        /// <summary>
        /// Null means the folders disagree. Like the other bound properties here, its changes are
        /// kept out of change tracking by the attribute.
        /// </summary>
        [MementoPropertyMetadata(TrackChanges = false)]
        public bool? IsEnabled
        {
            get
            {
                return this.GetPropertyValue(() => IsEnabled);
            }
            set
            {
                this.SetPropertyValue(() => IsEnabled, value);
            }
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public string FullPath
        {
            get
            {
                return this.GetPropertyValue(() => FullPath);
            }
            private set
            {
                this.SetPropertyValue(() => FullPath, value);
            }
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public bool IsExisting
        {
            get
            {
                return this.GetPropertyValue(() => IsExisting);
            }
            private set
            {
                this.SetPropertyValue(() => IsExisting, value);
            }
        }

        public bool IsSpecialFolder
        {
            get;
            private set;
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public string ToolTip
        {
            get
            {
                return this.GetPropertyValue(() => ToolTip);
            }
            private set
            {
                this.SetPropertyValue(() => ToolTip, value);
            }
        }

        public bool IsMagicFolder
        {
            get;
            private set;
        }

        /// <summary>
        /// The magic folder allows folder changes even when it does not exist on disk.
        /// </summary>
        public bool AllowFolderChanges
        {
            get
            {
                return this.IsMagicFolder || this.IsExisting;
            }
        }

        /// <summary>
        /// The magic folder's enabled state cannot be changed.
        /// </summary>
        public bool AllowIsEnabledChanges
        {
            get
            {
                return !this.IsMagicFolder;
            }
        }

        /// <summary>
        /// The info image appears for the magic folder or for a missing folder. The two properties
        /// below then choose the info icon and magic-folder text for the magic folder, or the
        /// warning icon and missing-folder text otherwise.
        /// </summary>
        public bool ShouldShowInfoImage
        {
            get
            {
                return this.IsMagicFolder || !this.IsExisting;
            }
        }

        public string InfoImageSource
        {
            get
            {
                if (this.IsMagicFolder)
                {
                    return "/Resources/info.png";
                }
                else
                {
                    return "/Resources/warning.png";
                }
            }
        }

        public string InfoImageToolTipMessage
        {
            get
            {
                string result = FoldersSettings.MissingFolderToolTip;
                if (this.IsMagicFolder)
                {
                    // The {cloudName} and {mediaHubFolderName} placeholders are filled by plain
                    // text replacement from application settings, not by string.Format.
                    result = FoldersSettings.MagicFolderToolTip.Replace("{cloudName}", Properties.Settings.Default.CloudName)
                        .Replace("{mediaHubFolderName}", Properties.Settings.Default.MediaHubFolderName);
                }
                return result;
            }
        }

        /// <summary>
        /// The key the folders were grouped under, stored as given.
        /// </summary>
        public string GroupKey { get; private set; }

        public IEnumerable<MonitoredFolderModel> Folders { get; private set; }
    }
}
