using System;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Hardcodet.Wpf.TaskbarNotification;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// The tray icon, bound to ShellNotifyIconViewModel.
    /// </summary>
    public partial class ShellNotifyIconView : TaskbarIcon
    {
        /// <summary>
        /// Run when the user clicks the last balloon shown.
        /// </summary>
        private Action balloonCallback;

        public ShellNotifyIconView()
        {
            InitializeComponent();

            this.TrayBalloonTipClicked += (s, e) =>
            {
                if (this.balloonCallback != null)
                {
                    this.balloonCallback();
                }
            };
        }

        internal void ShowBalloon(string title, string text, BalloonIcon icon, Action callback)
        {
            this.balloonCallback = callback;
            this.ShowNotification(title, text, icon == BalloonIcon.Warning ? NotificationIcon.Warning : NotificationIcon.Info);
        }
    }
}
