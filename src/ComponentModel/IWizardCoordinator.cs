/*
 * Lets a wizard page step forward or back, cancel or complete the wizard, and ask whether it is
 * the first or last page.
 */
namespace VELNORA.Desktop.ComponentModel
{
    public interface IWizardCoordinator
    {
        void MoveToNextPage();

        void MoveToPreviousPage();

        void CancelWizard();

        void CompleteWizard();

        bool IsLastPage(AbstractWizardPage page);

        bool IsFirstPage(AbstractWizardPage page);
    }
}
