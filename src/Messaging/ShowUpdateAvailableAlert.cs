/*
 * Empty request to show the update-available dialog.
 */
namespace VELNORA.Desktop.Messaging
{
    public class ShowUpdateAvailableAlert
    {
    }
}
