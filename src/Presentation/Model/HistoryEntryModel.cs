/*
 * Wraps one history entry for display. The constructor fixes the error flag and the localized
 * "occurred on" text. Description, status and status-detail strings are looked up from localized
 * resources on every read, using the resource names passed in. Activity details are loaded lazily:
 * only while the entry is expanded, through the supplied loader, with the result cached.
 * ToggleEntryDetails raises a change for ActivityDetails; its getter starts the load, sets IsBusy,
 * and raises another change when the items arrive on the captured synchronization context.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using VELNORA.Common.Linq;
using VELNORA.ComponentModel;
using Localization = VELNORA.Desktop.Resources.Localization;
using VELNORA.Model;
using Topics.Radical.Model;
using Topics.Radical.Windows.Presentation;
using System;
using System.Threading.Tasks;

namespace VELNORA.Desktop.Presentation.Model
{
    class HistoryEntryModel : AbstractViewModel
    {
        private readonly HistoryEntry entry;
        /// <summary>
        /// Called with the wrapped entry when ActivityDetails is read while expanded and nothing is
        /// cached yet; its result fills _details.
        /// </summary>
        private readonly Func<HistoryEntry, Task<IEnumerable<ActivityItemDetails>>> detailsLoader;
        private readonly string descriptionResourceName;
        private readonly string resultResourceName;
        private readonly string resultDescriptionResourceName;
        private readonly IApplicationConfiguration _configuration;
        /// <summary>
        /// Stays null until a load completes without an exception, so a failed load is retried on a
        /// later read.
        /// </summary>
        private IEnumerable<ActivityItemDetails> _details;

        public HistoryEntryModel(HistoryEntry entry, Func<HistoryEntry, Task<IEnumerable<ActivityItemDetails>>> detailsLoader, string resultResourceName, string resultDescriptionResourceName, string descriptionResourceName, IApplicationConfiguration configuration)
        {
            _configuration = configuration;
            this.entry = entry;
            this.detailsLoader = detailsLoader;
            this.HasErrors = this.entry.HasErrors;
            this.resultResourceName = resultResourceName;
            this.resultDescriptionResourceName = resultDescriptionResourceName;
            this.descriptionResourceName = descriptionResourceName;

            // Flipping IsExpanded also raises a change for ActivityDetails, so a listener re-reads
            // it. That starts the load on first expansion and gets null once collapsed.
            this.GetPropertyMetadata(() => IsExpanded)
                .AddCascadeChangeNotifications(() => ActivityDetails);

            // The chosen text receives this local DateTime as its format argument, so the text
            // decides how much of the date and time is shown.
            var endedOn = this.entry.EndedOn.ToLocalTime();

            // Both sides are compared as local dates, so "today" and "yesterday" follow the local
            // day, as the shown local time does.
            if (endedOn.Date == DateTime.Today)
                this.OccurredOn = string.Format(Localization.History.OccurredOnTodayText, endedOn);
            else if (endedOn.Date == DateTime.Today.AddDays(-1))
                this.OccurredOn = string.Format(Localization.History.OccurredOnYesterdayText, endedOn);
            else
                this.OccurredOn = string.Format(Localization.History.OccurredOnEarlierText, endedOn);
        }

        public string Description
        {
            get
            {
                var itemDescription = Localization.History.ResourceManager.GetString(this.descriptionResourceName);
                // When the resource name has no entry, a bracketed marker holding the name is
                // formatted instead, so the missing resource stays visible; ItemsCount fills {0}
                // either way. E.g. name "X", no resource, 3 items gives "[ -> X -> 3]".
                return string.Format(itemDescription ?? "[ -> " + this.descriptionResourceName + " -> {0}]", entry.ItemsCount);
            }
        }

        public string Status
        {
            get
            {
                var resultDescription = Localization.History.ResourceManager.GetString(this.resultResourceName);
                // A missing resource yields a bracketed marker with the name; no format arguments
                // are supplied here.
                return string.Format(resultDescription ?? "[ -> " + this.resultResourceName);
            }
        }

        public string StatusDetails
        {
            get
            {
                var resultDescription = Localization.History.ResourceManager.GetString(this.resultDescriptionResourceName);
                var mediaEntry = entry as MediaHistoryEntry;
                // For a media entry blocked by extension or size, the text's {0} is filled with
                // the file system source's maximum item size, formatted as disk space.
                if (mediaEntry != null &&
                    mediaEntry.Result == MediaActivityResult.BlockedByExtensionOrSize)
                {
                    // The "file" source configuration is cast to IFileSystemSourceConfiguration to
                    // reach SyncItemMaxSize.
                    var fileSystemSourceConfig = (IFileSystemSourceConfiguration)
                        _configuration.OpenSourceConfiguration("file");
                    var maxUploadSize = fileSystemSourceConfig.SyncItemMaxSize;
                    return string.Format(resultDescription, maxUploadSize.AsDiskSpace());
                }
                else
                {
                    return string.Format(resultDescription ?? "[ -> " + this.resultDescriptionResourceName);
                }
            }
        }

        public string OccurredOn { get; private set; }

        public bool HasErrors { get; private set; }

        public bool CanShowEntryDetails
        {
            get { return true; }
        }

        public void ToggleEntryDetails()
        {
            IsExpanded = !IsExpanded;
        }

        /// <summary>
        /// True from the start of a details load until its continuation runs, whether or not the
        /// load failed.
        /// </summary>
        public bool IsBusy { get { return GetPropertyValue(() => IsBusy); } private set { SetPropertyValue(() => IsBusy, value); } }

        public IEnumerable<ActivityItemDetails> ActivityDetails
        {
            get
            {
                // A collapsed entry reports no details and starts no load.
                if (!IsExpanded)
                {
                    return null;
                }
                if (_details == null)
                {
                   
                    // Captured before the load starts, so the continuation writes _details, raises
                    // notifications and clears IsBusy on the caller's synchronization context.
                    var scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                    IsBusy = true;
                    var task = detailsLoader(entry);                    
                    task.ContinueWith(t =>
                                          {
                                              // A failed load ends the wait with no details (reading
                                              // Exception marks the failure as seen); the next read
                                              // of ActivityDetails loads again.
                                              if (t.Exception == null)
                                              {
                                                  _details = t.Result;
                                                  // The notification makes listeners read
                                                  // ActivityDetails again, which now returns the
                                                  // cached items.
                                                  OnPropertyChanged(() => ActivityDetails);
                                              }
                                              IsBusy = false;
                                          }, scheduler);
                }

                // While a load is pending this returns null, and since _details is still null,
                // each read in that window calls the loader again.
                return _details;
            }
        }
       
        public bool IsExpanded { get { return GetPropertyValue(() => IsExpanded); } private set { SetPropertyValue(() => IsExpanded, value); } }
    }
}
