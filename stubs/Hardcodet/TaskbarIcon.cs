// STAND-IN for the Hardcodet.Wpf.TaskbarNotification tray-icon package, which no registry here
// serves. TaskbarIcon hands on to H.NotifyIcon.Wpf's TaskbarIcon (which draws the real tray icon)
// and adds the balloon call the app uses. Compiled into the app.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon { None, Info, Warning, Error }

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>
    /// An icon made in code is only added to the tray when it is created explicitly; that waits until
    /// the caller has set the image and visibility.
    /// </summary>
    public TaskbarIcon() => Dispatcher.BeginInvoke(() =>
    {
        if (Visibility == System.Windows.Visibility.Visible) ForceCreate(enablesEfficiencyMode: false);
    });

    /// <summary>Not shown while no icon is in the tray.</summary>
    public void ShowBalloonTip(string title, string message, BalloonIcon icon)
    {
        if (IsCreated) ShowNotification(title, message, icon switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            BalloonIcon.Warning => NotificationIcon.Warning,
            BalloonIcon.Error => NotificationIcon.Error,
            _ => NotificationIcon.None,
        });
    }
}
