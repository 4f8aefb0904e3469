/*
 * Contract for one disposable settings page, with lifecycle callbacks, a display title, image and
 * priority, an availability flag, and a settable coordinator it navigates through.
 */
namespace VELNORA.Desktop.ComponentModel
{
    using System;

    public interface IUserSettings : IDisposable
    {
        void OnClosed();
        void OnLoaded();
        void OnLeaving();
        void OnActivating();

        string Title { get; }
        string SettingImage { get; }

        int Priority { get; }

        bool IsAvailable { get; }

        IUserSettingsCoordinator Coordinator { get; set; }
    }
}
