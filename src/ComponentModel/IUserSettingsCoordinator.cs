/*
 * Callbacks a settings page uses to return to the main page or close.
 */
namespace VELNORA.Desktop.ComponentModel
{
    public interface IUserSettingsCoordinator
    {
        void MoveToMainPage();

        /// <summary>
        /// The flag defaults to false, so a caller must pass true to ask for a commit.
        /// </summary>
        void Close(bool commitPendingChanges = false);
    }
}
