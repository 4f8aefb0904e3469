/*
 * Choices for handling a wizard move: let it proceed, or skip the current page.
 */
namespace VELNORA.Desktop.ComponentModel
{
    public enum WizardNavigatingBehavior
    {
        AllowNavigation,
        SkipCurrentPage
    }
}
