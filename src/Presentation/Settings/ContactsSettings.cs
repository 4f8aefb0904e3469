/*
 * Backs the contacts page of the settings, mirroring the source configuration's folder path and
 * subfolder flag into change-tracked properties and writing them back when changes are accepted.
 * Enabling the source with no saved folder starts a background thread that asks the connector for
 * its default contact folder and then calls CheckCompleted. Network availability is read once
 * asynchronously and then kept current by broker messages, and it gates the reset feature.
 * ResetContacts opens a reset panel whose two direction flags enable StartReset, and StartReset or
 * CancelReset clear the flags and close the panel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Properties;
using VELNORA.Desktop.Resources;
using VELNORA.Messaging;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Linq;
using Topics.Radical.Model;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;
using Topics.Radical.Windows.Threading;
using VELNORA.ComponentModel;
using VELNORA.Operations;
using Topics.Radical.Diagnostics;



namespace VELNORA.Desktop.Presentation.Settings {
  internal class ContactsSettings
    : AbstractUserPimSourceSettings {

    private readonly IConventionsHandler conventions;
    private readonly IViewResolver viewResolver;
    /// <summary>
    /// Read by DisableChangesReason to test whether the connector reports an installed and
    /// configured client.
    /// </summary>
    private readonly IOutlookConnector oulookConnector;
    private readonly IOperationsService operationsService;
    private readonly INetworkStatusService networkStatusService;


    public ContactsSettings(
        IApplicationConfiguration configuration, IMessageBroker broker,
        ISyncService syncService, IViewResolver viewResolver, IConventionsHandler conventions,
        IOutlookConnector oulookConnector, IOperationsService operationsService, INetworkStatusService networkStatusService)
      : base(configuration, broker, syncService, oulookConnector) {

      this.viewResolver = viewResolver;
      this.conventions = conventions;
      this.oulookConnector = oulookConnector;
      this.operationsService = operationsService;
      this.networkStatusService = networkStatusService;

      // CheckCompleted later copies this text into AlertOverlayText when no folder is found.
      OverlayText = VELNORA.Desktop.Resources.Localization.ContactsSettings.CannotAccessOutlook;

      // IsIncludeSubfoldersEnabled is derived from SelectedFolder, so the cascade makes bindings
      // re-read it whenever the folder changes.
      this.GetPropertyMetadata(() => this.SelectedFolder)
        .AddCascadeChangeNotifications(() => this.IsIncludeSubfoldersEnabled);

      // Either direction flag changing re-raises CanStartReset, which is their logical OR.
      this.GetPropertyMetadata(() => this.ResetFrselmeVioToServer)
        .AddCascadeChangeNotifications(() => this.CanStartReset);

      this.GetPropertyMetadata(() => this.ResetFromServerToClient)
        .AddCascadeChangeNotifications(() => this.CanStartReset);


      // Until a value is set, SelectedFolder reads the folder path stored in the source
      // configuration.
      this.GetPropertyMetadata(() => this.SelectedFolder)
        .DefaultValueInterceptor = () => this.sourceConfiguration.FolderPath; // read the value from the configuration

      // Only a switch to enabled with a blank stored path triggers the probe. CheckCompleted may
      // set IsEnabled back to false, but that does not start another probe.
      this.GetPropertyMetadata(() => this.IsEnabled).OnChanged(e => {
        var currentValue = this.sourceConfiguration.FolderPath;

        if (e.NewValue && string.IsNullOrWhiteSpace(currentValue)) {
          // Stays true until CheckCompleted runs at the end of the probe thread.
          CheckingFolder = true;
          var thread = new Thread(() => {
            SelectedFolder = oulookConnector.GetDefaultContactFolder();
            CheckCompleted();
          });
          thread.Start();
        }
      });

      // Seeds IncludeSubfolders from the stored configuration.
      this.SetInitialPropertyValue(() => this.IncludeSubfolders,
                                   this.sourceConfiguration.IncludeSubfolders);

      // CanResetContacts simply mirrors IsNetworkAvailable, so it must be re-notified with it.
      this.GetPropertyMetadata(() => IsNetworkAvailable)
        .AddCascadeChangeNotifications(() => CanResetContacts);

      // Gets the starting value; the two subscriptions below keep it updated afterwards.
      CheckNetworkStatus();

      broker.Subscribe<NetworkAvailableMessage>(this, InvocationModel.Safe, (s, msg) => {
        IsNetworkAvailable = true;
      });

      broker.Subscribe<NetworkUnavailableMessage>(this, InvocationModel.Safe, (s, msg) => {
        IsNetworkAvailable = false;
      });

    }

    public override bool IsAvailable {
      get {
        // The page is offered only when the configuration does not use the newer PIM settings and
        // the base class also allows it.
        return !Configuration.UseNewPimSettings && base.IsAvailable;
      }
    }

    /// <summary>
    /// Runs on the probe thread. An empty-string folder means the connector found nothing, so sync
    /// is set to None, the source is disabled, and the alert overlay, warning icon and alert status
    /// are shown.
    /// </summary>
    public void CheckCompleted() {
      CheckingFolder = false;
      if (SelectedFolder == "") {
        sourceConfiguration.SyncBehavior = SyncBehaviors.None;
        IsEnabled = false;
        IsAlertOverlayVisible = true;
        AlertOverlayText = OverlayText;
        Icon = VELNORA.Desktop.Properties.Settings.Default.SourceWarningIconUri;
        IsAlertStatus = true;
      }
    }

    public override void HideAlertOverlay() {
      // Also clears IsAlertStatus, which CheckCompleted sets together with the overlay.
      base.HideAlertOverlay();
      IsAlertStatus = false;
    }

    public string CheckingFolderWaitingMessage {
      get { return VELNORA.Desktop.Resources.Localization.ContactsSettings.CheckingOutlookConnection; }
    }

    public string SyncText {
      // The {cloudName} placeholder is replaced with the configured cloud name, e.g. "Sync with
      // {cloudName}" and CloudName "Box" give "Sync with Box".
      get { return VELNORA.Desktop.Resources.Localization.ContactsSettings.SyncText.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName); }
    }

    public string ResetDescription {
      get { return VELNORA.Desktop.Resources.Localization.ContactsSettings.ResetDescription.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName); }
    }

    public override string SourceKey {
      get { return VELNORA.Desktop.Properties.Settings.Default.ContactSourceKey; }
    }

    public override string Title {
      get { return VELNORA.Desktop.Resources.Localization.ContactsSettings.TitleLabel; }
    }
    public override string SettingImage {
      get { return @"/selmevio;component/Resources/contacts-2x.png"; }
    }

    public VELNORA.Desktop.Resources.Localization.ContactsSettings Localization {
      get { return _localization; }
    }

    protected override void OnAcceptingChanges(System.ComponentModel.CancelEventArgs e) {
      // Base processing runs first, then the edited values are stored in the source configuration.
      base.OnAcceptingChanges(e);

      sourceConfiguration.IncludeSubfolders = this.IncludeSubfolders;
      sourceConfiguration.FolderPath = this.SelectedFolder;
    }

    /// <summary>
    /// Shows the picker modally, owned by the window hosting this page and limited to folders.
    /// SelectedFolder changes only when the dialog returns true, and the view is force-released on
    /// both outcomes.
    /// </summary>
    public void ChooseContactsFolder() {
      var view = viewResolver.GetView<OutlookPickerView>();
      var viewModel = (OutlookPickerViewModel)conventions.GetViewDataContext(view, conventions.DefaultViewDataContextSearchBehavior);
      viewModel.Filter = OutlookFilterBehavior.OnlyFolders;

      var mainWindow = conventions.FindHostingWindowOf(this);
      view.Owner = mainWindow;

      var result = view.ShowDialog();

      if (result.HasValue && result.Value) {
        SelectedFolder = viewModel.SelectedFolder.FolderPath;
      }

      conventions.ViewReleaseHandler(view, ViewReleaseBehavior.Force);
    }

    public string SelectedFolder {
      get { return this.GetPropertyValue(() => SelectedFolder); }
      set { this.SetPropertyValue(() => SelectedFolder, value); }
    }

    public bool IncludeSubfolders {
      get { return this.GetPropertyValue(() => IncludeSubfolders); }
      set { this.SetPropertyValue(() => IncludeSubfolders, value); }
    }

    public bool IsIncludeSubfoldersEnabled {
      // A null, empty or whitespace folder disables the subfolder option.
      get { return !String.IsNullOrWhiteSpace(SelectedFolder); }
    }

    public override void OnLeaving() {
      base.OnLeaving();

      // Leaving with the reset panel open cancels it, so the chosen direction flags do not persist
      // into the next visit.
      if (IsResetPanelVisible) {
        CancelReset();
      }
    }

    private void CheckNetworkStatus() {
      // The continuation is scheduled on the synchronization context current at construction, so
      // IsNetworkAvailable is set there rather than on a pool thread.
      networkStatusService.IsNetworkAvailableAsync().ContinueWith(t => {
        IsNetworkAvailable = t.Result;
      }, TaskScheduler.FromCurrentSynchronizationContext());

    }

    /// <summary>
    /// Excluded from change tracking, so network changes do not count as user edits of the
    /// settings.
    /// </summary>
    [MementoPropertyMetadata(TrackChanges = false)]
    public bool IsNetworkAvailable {
      get { return this.GetPropertyValue(() => IsNetworkAvailable); }
      private set { this.SetPropertyValue(() => IsNetworkAvailable, value); }
    }

    public bool CanResetContacts {
      get { return IsNetworkAvailable; }
    }

    public void ResetContacts() {
      // Only opens the panel; the reset itself waits for StartReset.
      IsResetPanelVisible = true;
    }


    public bool IsResetPanelVisible {
      get { return this.GetPropertyValue(() => IsResetPanelVisible); }
      private set { this.SetPropertyValue(() => IsResetPanelVisible, value); }
    }

    public string ResetDirectionDescription {
      get {
        // The wording depends on whether the source has a LastUpdate, that is, whether it has ever
        // synced.
        if (sourceConfiguration.LastUpdate.HasValue) {
          return VELNORA.Desktop.Resources.Localization.ContactsSettings.ResetDirectionDescription.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName);
        } else {
          return VELNORA.Desktop.Resources.Localization.ContactsSettings.ResetDirectionDescriptionNeverSynched.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName);
        }
      }
    }

    public string ResetFromServerToClientLabel {
      get { return VELNORA.Desktop.Resources.Localization.ContactsSettings.ResetFromServerToClientLabel.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName); }
    }

    public string ResetFrselmeVioToServerLabel {
      get { return VELNORA.Desktop.Resources.Localization.ContactsSettings.ResetFrselmeVioToServerLabel.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName); }
    }

    public bool ResetFromServerToClient {
      get { return this.GetPropertyValue(() => ResetFromServerToClient); }
      set { this.SetPropertyValue(() => ResetFromServerToClient, value); }
    }

    public bool ResetFrselmeVioToServer {
      get { return this.GetPropertyValue(() => ResetFrselmeVioToServer); }
      set { this.SetPropertyValue(() => ResetFrselmeVioToServer, value); }
    }

    /// <summary>
    /// Clears both flags before hiding the panel, which also makes CanStartReset false.
    /// </summary>
    public void CancelReset() {
      ResetFromServerToClient = false;
      ResetFrselmeVioToServer = false;

      IsResetPanelVisible = false;
    }

    public bool CanStartReset {
      get { return ResetFrselmeVioToServer || ResetFromServerToClient; }
    }

    public void StartReset() {

      // If both flags are set, FrselmeVioToServer wins; if neither, FromServerToClient is used.
      var direction = ResetFrselmeVioToServer ? ResetDirection.FrselmeVioToServer : ResetDirection.FromServerToClient;

      // The direction has already been captured above, so the flags can be cleared without
      // affecting the queued operation.
      ResetFromServerToClient = false;
      ResetFrselmeVioToServer = false;

      IsResetPanelVisible = false;


      //close settings
      Coordinator.Close(true);

      // The operation is keyed by this page's SourceKey and queued after the settings have closed.
      operationsService.QueueOperation(new PimSourceResetOperation(this.SourceKey, direction));
    }

    public override string DisableChangesReason {
      get {
        // A missing or unconfigured client takes precedence over any reason the base class gives.
        if (!oulookConnector.IsOutlookInstalled || !oulookConnector.IsOutlookConfigured)
          return VELNORA.Desktop.Resources.Localization.ContactsSettings.DisableSettingsOutlookNotInstalled;
        return base.DisableChangesReason;
      }
    }

    /// <summary>
    /// One shared instance of the localized strings, exposed through Localization so views can bind
    /// to it.
    /// </summary>
    private static VELNORA.Desktop.Resources.Localization.ContactsSettings _localization = new VELNORA.Desktop.Resources.Localization.ContactsSettings();
  }
}
