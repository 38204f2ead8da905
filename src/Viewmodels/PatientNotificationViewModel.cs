/*
 * Turns an eligibility reply into a list of activity rows and handles their dismiss, undo and open
 * actions. LoadNotificationsAsync fetches the reply and gives each row commands that capture the
 * patient Guid and the activity ID. Dismissing hides a row and waits five seconds; unless it is
 * undone, the row is then removed and the dismissal reported. Opening launches the patient's web
 * page and then reports the click. Both reports go through the notification service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using zalvimex.eid.reader.Models;
using zalvimex.eid.reader.Services.Interfaces;
using System.Collections.ObjectModel;

namespace zalvimex.eid.reader.Viewmodels;

public partial class PatientNotificationViewModel : ObservableObject
{
    private readonly INotificationService _notificationService;
    private readonly IBrowserService _browserService;
    private AppSettings _settings { get; set; }

    [ObservableProperty]
    ObservableCollection<EligibilityResponseModel> notifications = new ObservableCollection<EligibilityResponseModel>();

    [ObservableProperty]
    ObservableCollection<ActivityModel> activities = new ObservableCollection<ActivityModel>();

    public PatientNotificationViewModel(INotificationService notificationService, IBrowserService browserService, IOptions<AppSettings> settings)
    {
        _notificationService = notificationService;
        _browserService = browserService;
        Notifications = new ObservableCollection<EligibilityResponseModel>();
        _settings = settings.Value;
    }

    public async Task LoadNotificationsAsync(string nationalId, Guid pharmacyId)
    {
        var notification = await _notificationService.CheckPatientEligibilityAsync(nationalId, pharmacyId);
        
        // A new load replaces all rows rather than merging with them.
        Activities.Clear();
        foreach (var activity in notification.Activities)
        {
            var activityModel = new ActivityModel
            {
                ActivityId = activity?.ActivityId,
                Message = activity.Message,
                CloseCommand = new RelayCommand(() => CloseActivity(notification.idPatient, activity?.ActivityId)),
                NavigateCommand = new RelayCommand(async () => await NavigateToBrowser(notification.idPatient, activity?.ActivityId))
            };
            SetUndoCommand(activityModel);
            Activities.Add(activityModel);
        }
    }

    private async void CloseActivity(Guid patientId, Guid? activityId)
    {
        // Rows are matched by ActivityId, and the first match is taken.
        var item = Activities.FirstOrDefault(a => a.ActivityId == activityId);
        item.IsDeleted = true;
        // Each dismissal gets a fresh undo command, and the check after the delay compares against
        // this reference as a token.
        SetUndoCommand(item);
        var undoCommand = item.UndoCommand;

        await Task.Delay(5000);
        // An undo inside the window clears IsDeleted, so the item stays and nothing is sent. A
        // dismissal made again after an undo sets a new undo command and waits its own five seconds.
        if (item.IsDeleted && item.UndoCommand == undoCommand)
        {
            //Remove the message from UI
            Activities.Remove(item);

            var properties = new Dictionary<string, string>
            {
                { "IsDeleted", "true" }
            };
            // The dismissal is reported only after the row leaves the list, with IsDeleted set to
            // "true".
            await _notificationService.SubmitClickedActivityAsync(patientId.ToString(), activityId.ToString(), properties);
        }
    }

    private void SetUndoCommand(ActivityModel item)
    {
        item.UndoCommand = new RelayCommand(() =>
        {
            item.IsDeleted = false;
        });
    }

    /// <summary>
    /// A Guid.Empty patient ID or activity ID ends the call without opening anything. A null
    /// activity ID passes and is sent as an empty string, since a null Guid? prints as empty.
    /// </summary>
    private async Task NavigateToBrowser(Guid patientId, Guid? activityId)
    {
        if (patientId == Guid.Empty)
        {
            Logger.LogError("Cannot navigate to browser: Invalid patient ID.");
            return;
        }

        if (activityId.HasValue && activityId.Value == Guid.Empty)
        {
            Logger.LogError("Activity ID is empty, proceeding without it.");
            return;
        }

        OpenBrowserForPatientNotification(patientId.ToString());

        // Format "u" is the universal sortable pattern yyyy-MM-dd HH:mm:ssZ.
        var properties = new Dictionary<string, string>
        {
            { "IsClicked", "true" },
            { "ClickedTimestamp", DateTime.UtcNow.ToString("u") }
        };

        await _notificationService.SubmitClickedActivityAsync(patientId.ToString(), activityId.ToString(), properties);
    }

    private void OpenBrowserForPatientNotification(string patientId)
    {
        // ZalvimexWebUrl must end with a slash; for patient Guid g this yields
        // {ZalvimexWebUrl}pharmacist/contacts/g/true.
        var url = $"{_settings.ZalvimexWebUrl}pharmacist/contacts/{patientId}/true";
        _browserService.OpenBrowser(url, false);
    }

    /// <summary>
    /// Passes straight to the browser service, letting callers choose private mode.
    /// </summary>
    public void OpenBrowser(string url, bool privateMode)
    {
        _browserService.OpenBrowser(url, privateMode);
    }
}
