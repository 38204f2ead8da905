using Microsoft.Extensions.DependencyInjection;
using zalvimex.eid.reader.Models;

namespace zalvimex.eid.reader;

/// <summary>
/// State shared across the application. This part names no base class and uses no WPF type.
/// </summary>
public partial class App
{
    public static IServiceScopeFactory scopeFactory;
    /// <summary>
    /// True until the first MainWindow has run its start-up update and token check.
    /// </summary>
    public static bool _isFirstRun = true;
    /// <summary>
    /// The cached card holder; null when no patient is held.
    /// </summary>
    public static PatientModel _patientModel;
    /// <summary>
    /// Keeps a single running instance.
    /// </summary>
    public static Mutex mutex;
}
