using Topics.Radical.Windows.Presentation;

namespace VELNORA.Desktop.ComponentModel
{
    /// <summary>
    /// A page of a wizard: its place in the sequence, its buttons, and its busy and fault state.
    /// Every move goes through the coordinator. The wizard view binds its buttons to MoveNext,
    /// MovePrevious, Finish, Cancel and DismissFault, gated by the matching Can properties.
    /// </summary>
    public abstract class AbstractWizardPage : AbstractViewModel
    {
        protected AbstractWizardPage()
        {
            // The gates depend on the busy and fault state, so bindings to them are refreshed
            // whenever either changes.
            this.GetPropertyMetadata(() => this.IsBusy)
                .AddCascadeChangeNotifications(() => this.CanMoveNext)
                .AddCascadeChangeNotifications(() => this.CanMovePrevious)
                .AddCascadeChangeNotifications(() => this.CanFinish);

            this.GetPropertyMetadata(() => this.IsFault)
                .AddCascadeChangeNotifications(() => this.CanDismissFault)
                .AddCascadeChangeNotifications(() => this.CanMoveNext)
                .AddCascadeChangeNotifications(() => this.CanMovePrevious)
                .AddCascadeChangeNotifications(() => this.CanFinish);
        }

        public IWizardCoordinator Coordinator { get; set; }

        /// <summary>
        /// The coordinator orders the pages by this value, lowest first.
        /// </summary>
        public abstract int Rank { get; }

        public abstract string PageTitle { get; }

        public virtual string PageTitleImageUri
        {
            get { return null; }
        }

        public abstract string MoveNextButtonLabel { get; }

        public abstract string MovePreviousButtonLabel { get; }

        public abstract string FinishButtonLabel { get; }

        public abstract string CancelButtonLabel { get; }

        public virtual bool IsMoveNextVisible
        {
            get { return this.Coordinator != null && !this.Coordinator.IsLastPage(this); }
        }

        public virtual bool IsMovePreviousVisible
        {
            get { return this.Coordinator != null && !this.Coordinator.IsFirstPage(this); }
        }

        public virtual bool IsFinishVisible
        {
            get { return this.Coordinator != null && this.Coordinator.IsLastPage(this); }
        }

        public virtual bool IsMoveNextDefaultButton
        {
            get { return true; }
        }

        public virtual bool IsFinishDefaultButton
        {
            get { return false; }
        }

        public bool IsBusy
        {
            get { return this.GetPropertyValue(() => this.IsBusy); }
            set { this.SetPropertyValue(() => this.IsBusy, value); }
        }

        public bool IsFault
        {
            get { return this.GetPropertyValue(() => this.IsFault); }
            set { this.SetPropertyValue(() => this.IsFault, value); }
        }

        public string FaultText
        {
            get { return this.GetPropertyValue(() => this.FaultText); }
            set { this.SetPropertyValue(() => this.FaultText, value); }
        }

        /// <summary>
        /// Set by a page that passed itself over, so that it leaves the wizard's outcome alone.
        /// </summary>
        public bool IsSkipped
        {
            get { return this.GetPropertyValue(() => this.IsSkipped); }
            set { this.SetPropertyValue(() => this.IsSkipped, value); }
        }

        /// <summary>
        /// Asked before the page is shown; SkipCurrentPage passes over it in the direction of
        /// travel.
        /// </summary>
        public virtual WizardNavigatingBehavior OnNavigatingTo(WizardNavigationDirection direction)
        {
            return WizardNavigatingBehavior.AllowNavigation;
        }

        public virtual void OnNavigatedTo(WizardNavigationDirection direction)
        {
        }

        public virtual void OnWizardFinished()
        {
        }

        public virtual void OnWizardCanceled()
        {
        }

        protected virtual bool CanMoveNext
        {
            get { return !this.IsBusy && !this.IsFault && this.Coordinator != null && !this.Coordinator.IsLastPage(this); }
        }

        protected virtual void MoveNext()
        {
            this.Coordinator.MoveToNextPage();
        }

        protected virtual bool CanMovePrevious
        {
            get { return !this.IsBusy && !this.IsFault && this.Coordinator != null && !this.Coordinator.IsFirstPage(this); }
        }

        protected virtual void MovePrevious()
        {
            this.Coordinator.MoveToPreviousPage();
        }

        protected virtual bool CanFinish
        {
            get { return !this.IsBusy && !this.IsFault && this.Coordinator != null && this.Coordinator.IsLastPage(this); }
        }

        protected virtual void Finish()
        {
            this.Coordinator.CompleteWizard();
        }

        public void Cancel()
        {
            this.Coordinator.CancelWizard();
        }

        public bool CanDismissFault
        {
            get { return this.IsFault; }
        }

        public void DismissFault()
        {
            this.IsFault = false;
            this.FaultText = null;
        }
    }
}
