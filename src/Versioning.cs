/*
 * Shared update state: App.OnStartup sets updateManager, using a test locator when Velopack did
 * not install the app.
 */
using Velopack;

namespace zalvimex.eid.reader;

public static class Versioning
{
    internal static UpdateInfo? newVersionUpdate;
    internal static UpdateManager? updateManager;
    internal static bool isCheckingForUpdates = false;

    internal static bool _newVersionIsAvailable = false;
}
