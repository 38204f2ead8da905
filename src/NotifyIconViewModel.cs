/*
 * Backs the tray icon: it asks the notification service for a patient's eligibility result and
 * keeps that result as the only entry of an observable collection. It derives the icon path and
 * tooltip summary from that collection. Every change to the collection raises property-changed for
 * both derived values and pushes them to the notify icon service, so callers only need to change
 * Notifications. Commands open a main window resolved through a dependency-injection scope, close
 * it, or shut down the application.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using zalvimex.eid.reader.Enums;
using zalvimex.eid.reader.Models;
using zalvimex.eid.reader.Services;
using zalvimex.eid.reader.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace zalvimex.eid.reader
{
    /// <summary>
    /// Provides bindable properties and commands for the NotifyIcon.
    /// </summary>
    public partial class NotifyIconViewModel : ObservableObject
    {
        private readonly INotificationService _notificationService;
        private readonly INotifyIconService _notifyIconService;

        [ObservableProperty]
        private ObservableCollection<EligibilityResponseModel> notifications;

        /// <summary>
        /// Builds the default services from an AppSettings instance wrapped with Options.Create.
        /// </summary>
        public NotifyIconViewModel() : this(new NotificationService(Microsoft.Extensions.Options.Options.Create(new AppSettings())), new NotifyIconService())
        {
        }

        public NotifyIconViewModel(IOptions<AppSettings> settings) : this(new NotificationService(settings), new NotifyIconService()) { }

        public NotifyIconViewModel(INotificationService notificationService, INotifyIconService notifyIconService)
        {
            _notificationService = notificationService;
            _notifyIconService = notifyIconService;
            Notifications = [];
            // Only this collection instance is subscribed, so icon and summary updates follow
            // changes made to it; replacing the collection through the generated setter would not
            // subscribe the new one.
            Notifications.CollectionChanged += Notifications_CollectionChanged;
        }

        public async Task LoadNotificationFromCardReadAsync(string nationalId, Guid pharmacyId)
        {
            try
            {
                // If this call throws, Clear below never runs, so the previous entry stays and the
                // error is only logged.
                var loaded = await _notificationService.CheckPatientEligibilityAsync(nationalId, pharmacyId);

                // Clearing first keeps at most one entry. Clear runs on the thread the await
                // resumed on, while the Add below is marshalled to the UI thread through the
                // dispatcher.
                Notifications.Clear();
                // Only the patient id, color and activities are copied from the service result.
                var notification = new EligibilityResponseModel
                {
                    idPatient = loaded.idPatient,
                    Color = loaded.Color,
                    Activities = loaded.Activities
                };
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Notifications.Add(notification);
                });
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to load card notification: " + ex.Message, null);
            }
        }

        public void ClearNotifications()
        {
            Notifications?.Clear();
        }

        /// <summary>
        /// Red outranks Orange, which outranks Green. Entries whose Color matches neither Red nor
        /// Orange leave the result at Green.
        /// </summary>
        private NotificationTypeEnum DetermineColor()
        {
            if (Notifications.Any(n => Enum.IsDefined(typeof(NotificationTypeEnum), n.Color) && n.Color == (int)NotificationTypeEnum.Red)) return NotificationTypeEnum.Red;
            if (Notifications.Any(n => Enum.IsDefined(typeof(NotificationTypeEnum), n.Color) && n.Color == (int)NotificationTypeEnum.Orange)) return NotificationTypeEnum.Orange;
            return NotificationTypeEnum.Green;
        }

        public string NotificationSummary
        {
            get
            {
                if (Notifications == null || Notifications.Count == 0)
                    return "Zalvimex Health eID reader";

                var color = DetermineColor().ToString().ToUpperInvariant();
                // Activities are summed over all entries. For example, one red entry with 3
                // activities gives "RED (3)", and with none it gives just "RED".
                var count = Notifications?.Sum(n => n.Activities?.Count ?? 0) ?? 0;

                return count > 0 ? $"{color} ({count})" : color;
            }
        }

        private void Notifications_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CurrentIconSource));
            OnPropertyChanged(nameof(NotificationSummary));
            // Both getters are re-evaluated here, after the change has been applied.
            _notifyIconService?.UpdateIcon(CurrentIconSource, NotificationSummary);
        }

        public string CurrentIconSource
        {
            get
            {
                if (Notifications == null || Notifications.Count == 0)
                    return "Icon/Zalvimex.ico";

                var color = DetermineColor();
                // Only the first entry's activity count picks the red icon, capped at 5. For
                // example, 7 activities give RedNotification5.ico. A red entry with 0 activities
                // falls through to the green icon.
                var firstActivityCount = Notifications.FirstOrDefault()?.Activities?.Count ?? 0;

                if (firstActivityCount > 0 && color == NotificationTypeEnum.Red)
                    return $"Icon/RedNotification{Math.Min(firstActivityCount, 5)}.ico";

                return color == NotificationTypeEnum.Orange ? "Icon/OrangeNotification.ico" : "Icon/GreenNotification.ico";
            }
        }

        [RelayCommand(CanExecute = nameof(CanShowWindow))]
        private void ShowWindow()
        {
            // Each call resolves MainWindow from a new scope, which is disposed when the method
            // returns.
            using var scope = App.scopeFactory.CreateScope();
            Application.Current.MainWindow = scope.ServiceProvider.GetRequiredService<MainWindow>();
            Application.Current.MainWindow.Show();
        }

        private bool CanShowWindow()
        {
            // Show is enabled only while no main window is set, and Hide below only while one is.
            return Application.Current.MainWindow == null;
        }

        [RelayCommand(CanExecute = nameof(CanHideWindow))]
        private void HideWindow()
        {
            Application.Current.MainWindow.Close();
        }

        private bool CanHideWindow()
        {
            return Application.Current.MainWindow != null;
        }

        [RelayCommand]
        private void ExitApplication()
        {
            Application.Current.Shutdown();
        }
    }
}
