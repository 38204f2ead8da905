/*
 * Swaps the tray icon image and tooltip on the UI thread. The icon is loaded from a pack URI, so
 * iconPath must name a resource built into the application assembly. When no TaskbarIcon is
 * registered under NotifyIcon, the call does nothing.
 */
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Media.Imaging;

namespace zalvimex.eid.reader.Services;

    public class NotifyIconService : Interfaces.INotifyIconService
    {
        public void UpdateIcon(string iconPath, string tooltipText)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var notifyIcon = System.Windows.Application.Current.Resources["NotifyIcon"] as TaskbarIcon;
                if (notifyIcon != null)
                {
                    // Use a URI to reference the image in the assembly
                    var uri = new Uri($"pack://application:,,,/{iconPath}", UriKind.Absolute);
                    notifyIcon.IconSource = new BitmapImage(uri);
                    notifyIcon.ToolTipText = tooltipText;
                }
            });
        }
    }
