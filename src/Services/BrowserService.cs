/*
 * Opens a URL in the user's default browser through the Windows shell and reports failures on a
 * tray balloon. OpenBrowser reads the https handler's ProgId from the current user's registry only
 * to log it. It then starts the URL with shell execute, so Windows picks the handler. Any
 * exception from the start is logged and, on the UI thread, shown as an error balloon on the
 * TaskbarIcon stored under the NotifyIcon application resource.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;

namespace zalvimex.eid.reader.Services;

public class BrowserService : Interfaces.IBrowserService
{
    public void OpenBrowser(string url, bool privateMode)
    {
        try
        {
            Logger.LogInfo("ZalvimexPopup: Browser process started");

            // Detect default browser using the registry
            string defaultBrowser = GetDefaultBrowser();
            Logger.LogInfo($"Default browser detected: {defaultBrowser}");

            // If the key exists but has no ProgId, GetDefaultBrowser returns null and this branch
            // logs it; the shell start below still runs.
            if (string.IsNullOrEmpty(defaultBrowser))
            {
                Logger.LogError($"Default browser not found.");
            }

            // Start process with the default browser
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });

            // With shell execute, Start returns null when the URL goes to a browser that is
            // already running and no new process is created; the URL was still opened.
            if (process != null)
            {
                process.ErrorDataReceived += (sender, e) =>
                    Logger.LogError($"Browser Process Error: {e.Data}");

                process.Exited += (sender, e) =>
                    Logger.LogInfo($"Browser Process Exited: {e}");

                process.OutputDataReceived += (sender, e) =>
                    Logger.LogInfo($"Browser Process Output: {e.Data}");
            }

            Logger.LogInfo("ZalvimexPopup: Browser Has been opened.");
        }
        catch (Exception ex)
        {
            Logger.LogError("ZalvimexPopup: OpenBrowser Failed", ex);
            // The balloon touches a WPF resource and control, so it is shown through the
            // dispatcher; Invoke blocks the caller until it finishes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Logger.LogError("ZalvimexPopup: Trying to inform user with notifyIcon service");
                    // Retrieve the NotifyIcon from resources
                    var notifyIcon = Application.Current.Resources["NotifyIcon"] as TaskbarIcon;

                    // Show balloon tip
                    notifyIcon?.ShowBalloonTip(
                        "Browser not found!",
                        "Please make sure you have installed a browser on your machine.",
                        BalloonIcon.Error);
                }
                catch (Exception err)
                {
                    Logger.LogError("ZalvimexPopup: NotifyIcon service Failed to inform user about the error", err);
                }
            });
        }
    }

    /// <summary>
    /// Returns the ProgId under the https UserChoice key. It returns "Unknown" when the key is
    /// absent or reading throws, and null when the key has no ProgId value.
    /// </summary>
    private string GetDefaultBrowser()
    {
        string defaultBrowser = "Unknown";
        try
        {
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"))
            {
                if (regKey != null)
                    defaultBrowser = regKey.GetValue("ProgId")?.ToString();
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("[ERROR] Could not retrieve default browser: " + ex.Message, ex);
        }

        return defaultBrowser;
    }
}
