using VELNORA.Desktop.ComponentModel;

namespace VELNORA.Desktop.Presentation.WelcomeWizard
{
    /// <summary>
    /// A page of the welcome wizard; its buttons read the welcome wizard texts unless the page
    /// says otherwise.
    /// </summary>
    public abstract class AbstractWelcomeWizardPage : AbstractWizardPage
    {
        public override string MoveNextButtonLabel
        {
            get { return VELNORA.Desktop.Resources.Localization.WelcomeWizard.MoveNextButtonLabel; }
        }

        public override string MovePreviousButtonLabel
        {
            get { return VELNORA.Desktop.Resources.Localization.WelcomeWizard.MovePreviousButtonLabel; }
        }

        public override string FinishButtonLabel
        {
            get { return VELNORA.Desktop.Resources.Localization.WelcomeWizard.FinishPage_StartTheAppLabel; }
        }

        public override string CancelButtonLabel
        {
            get { return VELNORA.Desktop.Resources.Localization.WelcomeWizard.CancelButtonLabel; }
        }
    }
}
