// Stand-in for the Hardcodet.NotifyIcon.Wpf tray-icon library: the members that the program
// calls, handed on to the served package H.NotifyIcon.Wpf.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>
    /// Shows a balloon notification from the tray icon with the given symbol.
    /// </summary>
    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        ShowNotification(title, message, Enum.Parse<NotificationIcon>(symbol.ToString()));
    }
}

public enum BalloonIcon { None, Info, Warning, Error }
