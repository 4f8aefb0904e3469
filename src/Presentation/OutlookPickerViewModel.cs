/*
 * Drives a dialog for choosing an Outlook folder. When the view is shown, it asks the connector
 * for the account tree asynchronously using the current Filter and fills Accounts on the UI
 * thread, with IsBusy true while the fetch runs. The view passes the chosen node through
 * SelectOutlookPath, which sets SelectedFolder, and CanSelect follows from it. Select and Cancel
 * close the dialog through the message broker with a true or false dialog result.
 */
namespace VELNORA.Desktop.Presentation
{
    using VELNORA.ComponentModel;
    using VELNORA.Desktop.Resources.Localization;
    using VELNORA.Model;
    using Topics.Radical.Windows.Presentation.ComponentModel;
    using System;
    using System.Diagnostics;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using System.Windows;
    using Topics.Radical.ComponentModel;
    using Topics.Radical.ComponentModel.Messaging;
    using Topics.Radical.Diagnostics;
    using Topics.Radical.Windows.Presentation;
    using Topics.Radical.Windows.Presentation.Messaging;
    using Topics.Radical.Windows.Presentation.Services.Validation;
    using System.Collections.ObjectModel;

    internal class OutlookPickerViewModel
        : AbstractViewModel, IExpectViewShownCallback
    {
        private static readonly TraceSource logger = Tracing.GetDefaultSource();
        /// <summary>
        /// Static, so every picker instance exposes the same localized string object.
        /// </summary>
        private static OutlookPicker _localization = new OutlookPicker();

        public OutlookPickerViewModel(IMessageBroker broker, IOutlookConnector oulookConnector)
        {
            this.broker = broker;
            this.oulookConnector = oulookConnector;

            this.Accounts = new ObservableCollection<OutlookStore>();
            // CanSelect is computed from SelectedFolder, so each SelectedFolder change also raises
            // a change notification for CanSelect; without this the Select command state would go
            // stale.
            this.GetPropertyMetadata(() => this.SelectedFolder).AddCascadeChangeNotifications(() => this.CanSelect);
        }

        #region bindable properties

        public bool IsBusy
        {
            get { return this.GetPropertyValue(() => this.IsBusy); }
            private set { this.SetPropertyValue(() => this.IsBusy, value); }
        }

        public OutlookPicker Localization
        {
            get { return _localization; }
        }

        public string WindowTitle
        {
            get { return OutlookPicker.WindowTitle.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
        }

        /// <summary>
        /// Read once in OnViewShown, so it must be set before the view is shown; later changes do
        /// not refetch the accounts.
        /// </summary>
        public OutlookFilterBehavior Filter { get; set; }

        public OutlookFolder SelectedFolder
        {
            get { return this.GetPropertyValue(() => this.SelectedFolder); }
            set { this.SetPropertyValue(() => this.SelectedFolder, value); }
        }

        public ObservableCollection<OutlookStore> Accounts { get; private set; }
        #endregion

        #region commands
        public void SelectOutlookPath(object path)
        {
            // Any argument that is not an OutlookFolder, such as an account node or null, clears
            // the selection, which makes CanSelect false.
            SelectedFolder = path as OutlookFolder;
        }
        #endregion

        #region computed properties
        public bool CanSelect
        {
            get { return null != this.SelectedFolder; }
        }
        #endregion

        #region implementation of IExpectViewShownCallback

        public void OnViewShown()
        {
            this.IsBusy = true;

            // Captured on the calling thread, so the continuation runs there; this requires a
            // synchronization context (the UI thread) when OnViewShown is called.
            var scheduler = TaskScheduler.FromCurrentSynchronizationContext();
            var task = oulookConnector.GetAccountsTreeAsync(this.Filter).ContinueWith(t =>
            {
                try
                {
                    // On failure the user sees only the localized connection error, and Accounts
                    // stays as it was.
                    if (t.IsFaulted)
                    {
                        var ex = t.Exception;

                        string message = OutlookPicker.ErrorConnectToOutlook;
                        MessageBox.Show(message);
                    }
                    else
                    {
                        // Accounts is never cleared here, so each call appends the fetched stores
                        // after any already present.
                        foreach(var account in t.Result)
                            Accounts.Add(account);
                    }
                }
                finally
                {
                    // In the finally block, so the busy flag is reset even if showing the message
                    // or adding accounts throws.
                    this.IsBusy = false;
                }
            }, scheduler);

        }
        #endregion

        public void Select()
        {
            // Closes the view with a positive result; SelectedFolder keeps the chosen folder for
            // whoever reads it afterwards.
            this.broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = true });
        }

        public void Cancel()
        {
            this.broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = false });
        }

        #region private fields

        private readonly IMessageBroker broker;
        private readonly IOutlookConnector oulookConnector;

        #endregion
    }
}
