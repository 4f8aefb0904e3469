/*
 * Direction of a wizard page move: forward or backward through the pages.
 */
namespace VELNORA.Desktop.ComponentModel
{
    public enum WizardNavigationDirection
    {
        Forward,
        Backward
    }
}
