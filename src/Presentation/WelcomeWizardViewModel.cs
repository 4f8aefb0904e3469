/*
 * Drives the welcome wizard. It sorts the injected pages by Rank, registers itself as each page's
 * coordinator and opens on the first page. Next and previous take the current page's index and
 * step from there. Each candidate page is asked through OnNavigatingTo whether it accepts, and
 * pages that refuse are passed over. Cancel and Complete notify every page, then broadcast a
 * CloseViewRequest with a false or true dialog result so the hosting view closes. CurrentPage is
 * the only changing state and is shared by navigation, fault dismissal and the first/last checks.
 */
using System.Linq;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Presentation.WelcomeWizard;
using VELNORA.Desktop.Properties;
using VELNORA.Desktop.Resources.Localization;
using Topics.Radical.Linq;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.ComponentModel;
using Topics.Radical.Validation;

namespace VELNORA.Desktop.Presentation
{
    internal class WelcomeWizardViewModel : AbstractMementoViewModel, IWizardCoordinator
    {
        /// <summary>
        /// Static, so every wizard instance shares one localization object.
        /// </summary>
        private static Resources.Localization.WelcomeWizard _localization = new Resources.Localization.WelcomeWizard();

        private readonly AbstractWelcomeWizardPage[] pages;
        private readonly IMessageBroker broker;
        private readonly IOperationsService operationsService;

        public WelcomeWizardViewModel(IMessageBroker broker, IOperationsService operationsService, AbstractWelcomeWizardPage[] pages)
        {
            // A null or empty page array fails here, which guarantees that pages.First() below has
            // a page to return.
            Ensure.That(pages).Named(() => pages).IsNotNull().WithMessage("Cannot find any page to build the Welcome wizard.").IsTrue(p => p.Any());

            this.broker = broker;
            this.operationsService = operationsService;
            
            // OrderBy is a stable sort, so pages with equal Rank keep their injected order.
            var orderedPages = pages.OrderBy(page => page.Rank)
                                              .ForEach(p =>
                                              {
                                                  p.Coordinator = this;
                                              })
                                              .ToArray();
            
            this.pages = orderedPages;
            
            this.SetInitialPropertyValue(() => CurrentPage, null);
            this.CurrentPage = this.pages.First();
            
            // The first page gets OnNavigatedTo directly, without OnNavigatingTo being asked, so
            // it cannot refuse to be shown.
            CurrentPage.OnNavigatedTo(VELNORA.Desktop.ComponentModel.WizardNavigationDirection.Forward);
        }

        public Resources.Localization.WelcomeWizard Localization
        {
            get { return _localization; }
        }

        public string WindowTitle
        {
            get { return Resources.Localization.WelcomeWizard.WindowTitle.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
        }

        public string CenterMainTitle
        {
            get { return Properties.Settings.Default.WelcomeWizardCenterMainTitle ? "Center" : "Left"; }
        }

        public bool CanDismissFault
        {
            get { return this.CurrentPage.CanDismissFault; }
        }

        public void DismissFault()
        {
            this.CurrentPage.DismissFault();
        }

        public AbstractWelcomeWizardPage CurrentPage
        {
            get { return this.GetPropertyValue(() => CurrentPage); }
            private set { this.SetPropertyValue(() => CurrentPage, value); }
        }

        public void MoveToNextPage()
        {
            // CurrentPage is always taken from pages, so its index is found in the array.
            var currentIndex = System.Array.IndexOf(pages, CurrentPage);
            this.MoveToPage(currentIndex + 1, VELNORA.Desktop.ComponentModel.WizardNavigationDirection.Forward);
        }

        /// <summary>
        /// If a page answers anything other than AllowNavigation, it is skipped, and the next
        /// page in the same direction is tried recursively. When every page up to the end declines,
        /// the current page stays.
        /// </summary>
        private void MoveToPage(int index, VELNORA.Desktop.ComponentModel.WizardNavigationDirection direction)
        {
            // Stepping past either end ends the search with CurrentPage unchanged, e.g. Next on
            // the last of 3 pages asks for index 3 and simply returns.
            if (index < 0 || index >= pages.Length) return;
            var selectedPage = pages[index];
            var result = selectedPage.OnNavigatingTo(direction);

            if (result == WizardNavigatingBehavior.AllowNavigation)
            {
                CurrentPage = selectedPage;
                CurrentPage.OnNavigatedTo(direction);
            }
            else
            {
                // For example, moving forward from page 0 when page 1 refuses tries page 2 next.
                var nextIndex = direction == VELNORA.Desktop.ComponentModel.WizardNavigationDirection.Forward ? index + 1 : index - 1;
                this.MoveToPage(nextIndex, direction);
            }
        }

        public void MoveToPreviousPage()
        {
            var currentIndex = System.Array.IndexOf(pages, CurrentPage);
            this.MoveToPage(currentIndex - 1, VELNORA.Desktop.ComponentModel.WizardNavigationDirection.Backward);
        }

        public void CancelWizard()
        {
            pages.ForEach(p =>
                          {
                              p.OnWizardCanceled();
                          });

            // A false dialog result tells the host that the wizard was cancelled rather than
            // finished.
            broker.Broadcast(this, new CloseViewRequest(this){DialogResult = false});
        }

        public void CompleteWizard()
        {
            pages.ForEach(p =>
                          {
                              p.OnWizardFinished();
                          });

            broker.Broadcast(this, new CloseViewRequest(this){DialogResult = true});
        }

        public bool IsLastPage(AbstractWizardPage page)
        {
            // First and last refer to the Rank-sorted order, not to the injection order.
            return this.pages.Last() == page;
        }

        public bool IsFirstPage(AbstractWizardPage page)
        {
            return this.pages.First() == page;
        }
    }
}
