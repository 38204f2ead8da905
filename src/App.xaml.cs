using System.IO;
using System.Reflection;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Velopack;
using Velopack.Locators;

namespace zalvimex.eid.reader;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private TaskbarIcon _notifyIcon;

    protected override void OnStartup(StartupEventArgs e)
    {
        VelopackApp.Build().Run();
        base.OnStartup(e);

        // One instance at a time: a second start shuts itself down.
        mutex = new Mutex(true, "zalvimex.eid.reader", out bool createdNew);
        if (!createdNew)
        {
            Shutdown();
            return;
        }

        IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();
        var services = new ServiceCollection();
        services.Configure<AppSettings>(configuration.GetSection("AppSettings"));
        services.AddTransient<MainWindow>();
        services.AddSingleton<ZalvimexPopup>();
        ServiceProvider provider = services.BuildServiceProvider();
        scopeFactory = provider.GetRequiredService<IServiceScopeFactory>();

        AppSettings settings = provider.GetRequiredService<IOptions<AppSettings>>().Value;
        Logger._settings = settings;

        Versioning.updateManager = new UpdateManager(settings.ZalvimexApplicationUpdateLocation);
        if (!Versioning.updateManager.IsInstalled)
        {
            // Not installed by Velopack (as under dotnet run): the assembly's version stands in for
            // the installed one, so MainWindow can read CurrentVersion.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            string packagesDir = Path.Combine(Path.GetTempPath(), settings.ApplicationId, "packages");
            Versioning.updateManager = new UpdateManager(settings.ZalvimexApplicationUpdateLocation, null,
                new TestVelopackLocator(settings.ApplicationId, version, packagesDir, null));
        }

        // H.NotifyIcon creates the icon of a TaskbarIcon kept in resources only on ForceCreate.
        _notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
        // No efficiency mode: the program shows its window at start and keeps its priority.
        _notifyIcon.ForceCreate(false);
        // A menu asks CanExecute only when bound: Show and Hide are asked again each time it opens.
        _notifyIcon.ContextMenu.Opened += (_, _) =>
        {
            var viewModel = (NotifyIconViewModel)_notifyIcon.DataContext;
            viewModel.ShowWindowCommand.NotifyCanExecuteChanged();
            viewModel.HideWindowCommand.NotifyCanExecuteChanged();
        };
        _notifyIcon.TrayPopup = provider.GetRequiredService<ZalvimexPopup>();

        MainWindow = provider.GetRequiredService<MainWindow>();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _notifyIcon?.Dispose();
        base.OnExit(e);
    }
}
