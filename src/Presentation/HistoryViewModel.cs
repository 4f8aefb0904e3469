/*
 * Drives a paged history window: it loads one page of entries at a time from the history service
 * and wraps each entry in a display model, then exposes paging state to bindings. Broker messages
 * drive reloads. A sync that has ended shows the first page again, and an item-status message
 * refreshes the current page. Shutdown messages toggle a flag that makes the queued handlers
 * ignore messages. Each load finishes on the caller's synchronization context, rebuilds
 * HistoryPage, and then sets TotalItems, PageIndex and PageSize. Cascade notifications on those
 * three properties keep the derived paging properties current. Clearing the history is queued as
 * an operation, and when it completes the first page is reloaded on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELNORA.ComponentModel;
using VELNORA.Model;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Messaging;
using System.Windows;
using VELNORA.Desktop.Presentation.Model;
using System.Collections.ObjectModel;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.ComponentModel;
using Topics.Radical.Diagnostics;
using System.Collections.Concurrent;
using Topics.Radical;

namespace VELNORA.Desktop.Presentation
{
    [NotifyShown]
    class HistoryViewModel : AbstractViewModel, IExpectViewShownCallback
    {
        private readonly static System.Diagnostics.TraceSource logger = Tracing.GetDefaultSource();

        /// <summary>
        /// A single static instance is shared by every view model of this type and is exposed to
        /// bindings through Localization.
        /// </summary>
        private static VELNORA.Desktop.Resources.Localization.History _localization = new VELNORA.Desktop.Resources.Localization.History();

        private readonly IMessageBroker broker;

        private readonly IDispatcher dispatcher;

        private readonly ISyncService syncService;

        private readonly IHistoryService historyService;

        private readonly IOperationsService operationsService;
        
        private readonly IApplicationConfiguration configuration;

        /// <summary>
        /// Set by ApplicationShutdownRequest and cleared by ApplicationShutdownCanceled. The queued
        /// handlers check it so that they start no page loads while shutdown is in progress.
        /// </summary>
        private bool isShuttingDown;

        /// <summary>
        /// Each table is keyed by the exact runtime type of an entry. Only the media, calendar and
        /// contact entry types are registered, so an entry of any other type, including a subclass,
        /// throws KeyNotFoundException in the Get...ResourceName methods.
        /// </summary>
        private Dictionary<Type, Func<HistoryEntry, string>> descriptionResourceNameGetters = new Dictionary<Type, Func<HistoryEntry, string>>();
        private Dictionary<Type, Func<HistoryEntry, string>> resultDescriptionResourceNameGetters = new Dictionary<Type, Func<HistoryEntry, string>>();
        private Dictionary<Type, Func<HistoryEntry, string>> resultResourceNameGetters = new Dictionary<Type, Func<HistoryEntry, string>>();

        public HistoryViewModel(

            IMessageBroker broker,

            ISyncService syncService,

            IHistoryService historyService,

            IOperationsService operationsService,

            IDispatcher dispatcher,

            IApplicationConfiguration configuration
            )
        {
            this.broker = broker;

            this.historyService = historyService;

            this.syncService = syncService;

            this.operationsService = operationsService;

            this.dispatcher = dispatcher;

            this.configuration = configuration;
            

            SetInitialPropertyValue(() => PageSize, VELNORA.Desktop.Properties.Settings.Default.HistoryDefaultPageSize);
            // PageIndex starts at -1, meaning no page is loaded yet. At that value PageNumber is 0
            // and both CanLoad... properties are false.
            SetInitialPropertyValue(() => PageIndex, -1L)
                .AddCascadeChangeNotifications(() => PageDescriptor)
                .AddCascadeChangeNotifications(() => CanLoadNextPage)
                .AddCascadeChangeNotifications(() => CanLoadPreviousPage);
            // CanLoadNextPage also depends on TotalItems but is not listed here;
            // RefreshCurrentPage raises it explicitly after a reload.
            SetInitialPropertyValue(() => TotalItems, 0L)
                .AddCascadeChangeNotifications(() => PageDescriptor)
                .AddCascadeChangeNotifications(() => TotalPages);
            GetPropertyMetadata(() => IsBusy).AddCascadeChangeNotifications(() => ShowNeverRefreshedOverlay);

            HistoryPage = new ObservableCollection<HistoryEntryModel>();

            // These are static settings shared by every MediaActivityItemDetails instance, and
            // they are set before any page is loaded. The destination path is shown only when the
            // folder sync type is HttpHeader.
            MediaActivityItemDetails.Configuration = this.configuration;
            MediaActivityItemDetails.ShowFilesDestinationPath = Desktop.Properties.Settings.Default.FolderSyncType == Sapi.Constants.FolderSyncType.HttpHeader;
            MediaActivityItemDetails.RemoteFolderRoot = VELNORA.Desktop.Properties.Settings.Default.HistoryRemoteFolderRoot;

            this.broker.Subscribe<SyncProcessStatusChanged>(this, InvocationModel.Queued, (s, msg) =>
            {
                if (this.isShuttingDown) return;

                // Once a sync has ended, the first page is reloaded, which resets the view to page
                // 0. CanClearHistory is raised on every status change because it depends on
                // whether a sync is running.
                if (msg.Status.IsEnded())
                {
                    this.OnPropertyChanged(() => ShowNeverRefreshedOverlay);
                    TryDisplayFirstHistoryPage();
                }

                OnPropertyChanged(() => CanClearHistory);
            });


            /* bind the cleanup which happens once an issue is
             * resolved so that to display a "fixed" status for
             * the problematic files
             */

            this.broker.Subscribe<ItemValidatorInfo>(this, InvocationModel.Queued, (s, msg) =>
            {
                if (this.isShuttingDown) return;

                // The lock covers only the start of the reload, because the page load itself
                // completes later in a continuation.
                lock (this)
                {
                    switch (msg.Status)
                    {
                        // For these four statuses the current page is reloaded so that the
                        // affected entries show their updated state; any other status is ignored.
                        case SourceErrors.ItemAccessibleInSource:
                        case SourceErrors.ItemFoundInSource:
                        case SourceErrors.ItemMoved:
                        case SourceErrors.ItemAvailableOffline:

                            this.RefreshCurrentPage();
                            break;

                        default:
                            break;
                    }
                }
            });

            /* Model the shutdown procedure to not interfere with it
             * by calling methods like one which tries to refresh the
             * history page while shutdown process is in progress
             */
            this.broker.Subscribe<ApplicationShutdownRequest>(this, (s, msg) =>
            {
                /* mark the class instance we are shutting donw */
                this.isShuttingDown = true;
            });

            // The window closes by broadcasting the same CloseViewRequest that Close uses.
            this.broker.Subscribe<ApplicationShutdown>(this, (s, msg) =>
            {
                /* close our window */
                this.broker.Broadcast(this, new CloseViewRequest(this));
            });

            this.broker.Subscribe<ApplicationShutdownCanceled>(this, (s, msg) =>
            {
                /* mark class instance we are shutting donw */
                this.isShuttingDown = false;
            });


            // Take a media entry whose Type prints as T. With ItemsCount 3 the key is
            // MediaActivityType_T_Plural, and with ItemsCount 0 or 1 it is
            // MediaActivityType_T_Singular. Calendar and contact entries produce
            // PimActivityType_T.
            descriptionResourceNameGetters.Add(typeof(MediaHistoryEntry), e => string.Format(typeof(MediaActivityType).Name + "_{0}_{1}", ((MediaHistoryEntry)e).Type.ToString(), e.ItemsCount > 1 ? "Plural" : "Singular"));
            descriptionResourceNameGetters.Add(typeof(CalendarHistoryEntry), e => string.Format(typeof(PimActivityType).Name + "_{0}", ((CalendarHistoryEntry)e).Type.ToString()));
            descriptionResourceNameGetters.Add(typeof(ContactHistoryEntry), e => string.Format(typeof(PimActivityType).Name + "_{0}", ((ContactHistoryEntry)e).Type.ToString()));

            // A media entry with result R and type T gives MediaActivityResult_R_T_Description
            // when it has no errors. With errors the type is dropped and the key is
            // MediaActivityResult_R_Description.
            resultDescriptionResourceNameGetters.Add(typeof(MediaHistoryEntry), e => !e.HasErrors ? string.Format(typeof(MediaActivityResult).Name + "_{0}_{1}_Description", ((MediaHistoryEntry)e).Result.ToString(), ((MediaHistoryEntry)e).Type.ToString()) : string.Format(typeof(MediaActivityResult).Name + "_{0}_Description", ((MediaHistoryEntry)e).Result.ToString()));
            resultDescriptionResourceNameGetters.Add(typeof(CalendarHistoryEntry), e => string.Format(typeof(PimActivityResult).Name + "_{0}_Description", ((CalendarHistoryEntry)e).Result.ToString()));
            resultDescriptionResourceNameGetters.Add(typeof(ContactHistoryEntry), e => string.Format(typeof(PimActivityResult).Name + "_{0}_Description", ((ContactHistoryEntry)e).Result.ToString()));

            // Media entries use only the generic success or failure key, chosen by HasErrors.
            // Calendar and contact entries use PimActivityResult_R.
            resultResourceNameGetters.Add(typeof(MediaHistoryEntry), e => !e.HasErrors ? "SuccessfulStatusText" : "FailureStatusText");
            resultResourceNameGetters.Add(typeof(CalendarHistoryEntry), e => string.Format(typeof(PimActivityResult).Name + "_{0}", ((CalendarHistoryEntry)e).Result.ToString()));
            resultResourceNameGetters.Add(typeof(ContactHistoryEntry), e => string.Format(typeof(PimActivityResult).Name + "_{0}", ((ContactHistoryEntry)e).Result.ToString()));
        }

        private string GetDescriptionResourceName(HistoryEntry entry)
        {
            return this.descriptionResourceNameGetters[entry.GetType()](entry);
        }

        private string GetResultDescriptionResourceName(HistoryEntry entry)
        {
            return this.resultDescriptionResourceNameGetters[entry.GetType()](entry);
        }

        private string GetResultResourceName(HistoryEntry entry)
        {
            return this.resultResourceNameGetters[entry.GetType()](entry);
        }

        public VELNORA.Desktop.Resources.Localization.History Localization { get { return _localization; } }

        public string WindowTitle
        {
            get
            {
                // The {applicationName} placeholder in the localized title is replaced with the
                // application name from settings.
                return VELNORA.Desktop.Resources.Localization.History.WindowTitle.Replace("{applicationName}", Desktop.Properties.Settings.Default.ApplicationName);
            }
        }

        public ObservableCollection<HistoryEntryModel> HistoryPage { get; private set; }

        /// <summary>
        /// This always returns false, so the notifications raised from IsBusy changes and from the
        /// end of a sync never change its value.
        /// </summary>
        public bool ShowNeverRefreshedOverlay { get { return false; } }

        /// <summary>
        /// It becomes true once the sync service reports a last update time, and it gates every
        /// automatic load of the first page.
        /// </summary>
        public bool HasRefreshedAtLeastOnce { get { return syncService.GetLastUpdateTime().HasValue; } }

        public bool IsBusy
        {
            get { return GetPropertyValue(() => IsBusy); }
            private set { SetPropertyValue(() => IsBusy, value); }
        }

        public long PageIndex
        {
            get { return GetPropertyValue(() => PageIndex); }
            private set { SetPropertyValue(() => PageIndex, value); }
        }

        /// <summary>
        /// The page number is 1-based. Before the first load it shows page 0 of the current total.
        /// </summary>
        public string PageDescriptor { get { return string.Format(VELNORA.Desktop.Resources.Localization.History.PageDescriptorFormat, this.PageNumber, this.TotalPages); } }

        public long PageNumber { get { return this.PageIndex + 1; } }

        public long PageSize
        {
            get { return GetPropertyValue(() => PageSize); }
            set { SetPropertyValue(() => PageSize, value); }
        }

        public long TotalPages {
            get
            {
                long remainder;
                // This is a ceiling division: 45 items with a page size of 20 gives 2 remainder 5,
                // so 3 pages, while 40 items gives exactly 2. A PageSize of 0 makes Math.DivRem
                // throw DivideByZeroException.
                long totalPages = Math.DivRem(this.TotalItems, this.PageSize, out remainder);

                if (remainder > 0)
                {
                    totalPages++;
                }
                
                return totalPages;
            }
        }

        public long TotalItems
        {
            get { return GetPropertyValue(() => TotalItems); }
            private set { SetPropertyValue(() => TotalItems, value); }
        }

        public bool CanLoadNextPage
        {
            get
            {
                // With PageIndex 1 and 3 pages, 2 < 3 is true; on the last page, index 2, it is
                // false. With no items TotalPages is 0, so it is false.
                return this.PageIndex + 1 < this.TotalPages;
            }
        }

        public void LoadNextPage()
        {
            // The returned task is not awaited. PageIndex changes only when the load's
            // continuation runs, so a second call made before then requests the same page.
            this.LoadHistoryPageAsync(this.PageIndex + 1, this.PageSize);
        }

        private Task<PageInfo<HistoryEntry>> LoadHistoryPageAsync(long pageIndex, long pageSize)
        {
            logger.Debug("loading history page....");

            // IsBusy is reset only at the end of the continuation.
            this.IsBusy = true;

            // The scheduler is captured from the calling thread, so this must be called on the UI
            // thread for HistoryPage to be modified there. That is why ClearHistory goes through
            // the dispatcher before calling into here.
            var taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            // The static list of local monitored folders is refreshed before the new entries are
            // wrapped.
            VELNORA.Model.MediaActivityItemDetails.RefreshLocalMonitoredFolders();

            var loadHistoryPageTask = this.historyService.LoadHistoryPageAsync(pageIndex, pageSize).ContinueWith(t =>
                {
                    // If the service task faulted, t.Result rethrows here. The rest of the
                    // continuation, including IsBusy = false, is then skipped, and the returned
                    // task faults.
                    PageInfo<HistoryEntry> page = t.Result;

                    this.HistoryPage.Clear();

                    string descriptionResourceName;
                    string resultResourceName;
                    string resultDescriptionResourceName;

                    foreach (HistoryEntry e in page.Page)
                        {
                            descriptionResourceName = this.GetDescriptionResourceName(e);
                            resultResourceName = this.GetResultResourceName(e);
                            resultDescriptionResourceName = this.GetResultDescriptionResourceName(e);

                            // Each model receives a callback that loads its details from the
                            // history service on demand, along with the three resource keys
                            // computed above.
                            this.HistoryPage.Add(new HistoryEntryModel(e, (entry) => { return this.historyService.LoadHistoryEntryDetails(entry); }, resultResourceName, resultDescriptionResourceName, descriptionResourceName, this.configuration));
                        }

                    // TotalItems is set before PageIndex so that, when PageIndex raises
                    // CanLoadNextPage, TotalPages already reflects the new count.
                    this.TotalItems = page.TotalItemsCount;
                    this.PageIndex = pageIndex;
                    this.PageSize = pageSize;
                    this.IsBusy = false;

                    return t.Result;
                }, taskScheduler);

            return loadHistoryPageTask;
        }

        public void RefreshCurrentPage()
        {
            var taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            // After the reload, both CanLoad... properties are raised so they are re-evaluated
            // against the new TotalItems even when PageIndex stays the same.
            LoadHistoryPageAsync(this.PageIndex, this.PageSize).ContinueWith(t =>
                {
                    this.OnPropertyChanged(() => CanLoadNextPage);
                    this.OnPropertyChanged(() => CanLoadPreviousPage);
                }, taskScheduler);
        }

        public bool CanLoadPreviousPage
        {
            get
            {
                return this.PageIndex > 0;
            }
        }

        public void LoadPreviousPage()
        {
            // This does no bounds check of its own; CanLoadPreviousPage is the guard exposed
            // alongside it.
            this.LoadHistoryPageAsync(this.PageIndex - 1, this.PageSize);
        }

        private bool isClearInProgress = false;
        /// <summary>
        /// Clearing is allowed only when no clear is in progress, no sync is running and no cancel
        /// is pending.
        /// </summary>
        public bool CanClearHistory { get { return !this.isClearInProgress && !syncService.IsSyncProcessRunning && !syncService.IsCancelPending; } }
        public void ClearHistory()
        {
            logger.Debug("ClearHistory");

            this.isClearInProgress = true;
            this.OnPropertyChanged(() => CanClearHistory);

            logger.Debug("ClearHistory, ready to QueueOperation.");
            // The callback does not inspect ex, so it behaves the same whether the operation
            // succeeded or failed. The flag is reset in the callback, and the dispatcher then
            // raises the notification and starts the reload on the UI thread.
            this.operationsService.QueueOperation(new VELNORA.Operations.ClearHistoryOperation(), (op, ex) =>
            {
                logger.Debug("ClearHistory completed.");

                this.isClearInProgress = false;

                this.dispatcher.Dispatch(() =>
                    {
                        this.OnPropertyChanged(() => CanClearHistory);
                        this.TryDisplayFirstHistoryPage();
                    });

                logger.Debug("ClearHistory handled & completed.");
            });

        }


        /// <summary>
        /// Each time the view is shown, the first page is reloaded.
        /// </summary>
        public void OnViewShown()
        {
            this.TryDisplayFirstHistoryPage();
        }

        private void TryDisplayFirstHistoryPage()
        {
            // Page 0 is loaded only if a sync has completed at least once and the schema call
            // returns true; otherwise HistoryPage keeps its current contents.
            if (this.HasRefreshedAtLeastOnce)
            {
                var hasSchema = this.historyService.TempEnsureIsHistorySchemaDefined();
                if (hasSchema)
                {
                    this.LoadHistoryPageAsync(0, this.PageSize);
                }
            }
        }

        public void Close()
        {
            logger.Information("user close the view {0}", this);
            this.broker.Broadcast(this, new CloseViewRequest(this));
        }
    }
}
