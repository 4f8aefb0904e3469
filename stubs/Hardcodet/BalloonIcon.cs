// Stand-in for Hardcodet's WPF tray icon library: the balloon icon kinds (Hardcodet.Wpf.TaskbarNotification.BalloonIcon).
namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info,
        Warning
    }
}
