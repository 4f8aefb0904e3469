using System.Linq;
using VELNORA.Desktop.ComponentModel;
using Topics.Radical.ComponentModel.ChangeTracking;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// The settings window: the available pages in Priority order and the page shown. All pages
    /// record their changes in one change tracking service, so closing keeps or drops them
    /// together.
    /// </summary>
    internal class SettingsViewModel : AbstractViewModel, IUserSettingsCoordinator, IExpectViewLoadedCallback, IExpectViewClosedCallback
    {
        private static readonly VELNORA.Desktop.Resources.Localization.Settings _localization = new VELNORA.Desktop.Resources.Localization.Settings();

        private readonly IMessageBroker broker;
        private readonly IChangeTrackingService changeTracking = new ChangeTrackingService();
        private bool isClosed;

        public SettingsViewModel(IMessageBroker broker, IUserSettings[] settings)
        {
            this.broker = broker;

            this.Pages = settings.Where(p => p.IsAvailable).OrderBy(p => p.Priority).ToArray();
            foreach (var page in this.Pages)
            {
                page.Coordinator = this;

                var memento = page as IMemento;
                if (memento != null)
                {
                    memento.Memento = this.changeTracking;
                }
            }

            this.SetInitialPropertyValue(() => SelectedPage, this.Pages.FirstOrDefault())
                .OnChanged(e =>
                {
                    if (e.OldValue != null)
                    {
                        e.OldValue.OnLeaving();
                    }

                    if (e.NewValue != null)
                    {
                        e.NewValue.OnActivating();
                    }
                });
        }

        public VELNORA.Desktop.Resources.Localization.Settings Localization
        {
            get { return _localization; }
        }

        public string WindowTitle
        {
            get { return VELNORA.Desktop.Resources.Localization.Settings.WindowTitle.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
        }

        public IUserSettings[] Pages { get; private set; }

        public IUserSettings SelectedPage
        {
            get { return this.GetPropertyValue(() => SelectedPage); }
            set { this.SetPropertyValue(() => SelectedPage, value); }
        }

        public void OnViewLoaded()
        {
            foreach (var page in this.Pages)
            {
                page.OnLoaded();
            }

            if (this.SelectedPage != null)
            {
                this.SelectedPage.OnActivating();
            }
        }

        public void MoveToMainPage()
        {
            this.SelectedPage = this.Pages.FirstOrDefault();
        }

        /// <summary>
        /// Keeps the pages' changes (the pages write them to the configuration) or drops them,
        /// then closes the window. A page can refuse either; the window then stays open.
        /// </summary>
        public void Close(bool commitPendingChanges = false)
        {
            var done = commitPendingChanges ? this.changeTracking.AcceptChanges() : this.changeTracking.RejectChanges();
            if (!done)
            {
                return;
            }

            this.ClosePages();
            this.broker.Broadcast(this, new CloseViewRequest(this));
        }

        public void Ok()
        {
            this.Close(true);
        }

        public void Cancel()
        {
            this.Close(false);
        }

        /// <summary>
        /// Keeps the changes made so far and leaves the window open.
        /// </summary>
        public void Apply()
        {
            this.changeTracking.AcceptChanges();
        }

        /// <summary>
        /// A window closed without OK or Cancel drops the changes.
        /// </summary>
        public void OnViewClosed()
        {
            if (!this.isClosed)
            {
                this.changeTracking.RejectChanges();
                this.ClosePages();
            }
        }

        private void ClosePages()
        {
            this.isClosed = true;
            foreach (var page in this.Pages)
            {
                page.OnClosed();
            }
        }
    }
}
