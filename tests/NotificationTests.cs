using System.Text.Json;
using Microsoft.Extensions.Options;
using zalvimex.eid.reader.Models;
using zalvimex.eid.reader.Services;
using zalvimex.eid.reader.Services.Interfaces;
using zalvimex.eid.reader.Viewmodels;

namespace zalvimex.eid.reader.Tests;

public class NotificationTests : IDisposable
{
    private const string NationalId = "85041212369";
    /// <summary>
    /// Static, so every test in the class shares the same pharmacy and patient ids.
    /// </summary>
    private static readonly Guid PharmacyId = Guid.NewGuid();
    private static readonly Guid PatientId = Guid.NewGuid();

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own listener; Dispose closes it.
    /// </summary>
    private readonly FakeBackend _backend = new();
    private readonly RecordingBrowser _browser = new();
    private readonly PatientNotificationViewModel _viewModel;

    public NotificationTests()
    {
        var settings = Options.Create(_backend.Settings);
        _viewModel = new PatientNotificationViewModel(new NotificationService(settings), _browser, settings);
    }

    public void Dispose() => _backend.Dispose();

    private void AnswerEligibility(Guid patientId, params string[] messages)
    {
        var activities = messages.Select(m => new { ActivityId = Guid.NewGuid(), ActivityType = "Vaccination", Message = m });
        string json = JsonSerializer.Serialize(new { idPatient = patientId, Color = 3, Activities = activities });
        // Every other path, including the click update, answers 200 with an empty body.
        _backend.Answer = path => path == "/api/CheckPatientEligibility" ? (200, json) : (200, "");
    }

    private List<JsonElement> ClickedActivityBodies() => _backend.Requests
        .Where(r => r.Path == "/api/UpdateClickedActivity")
        .Select(r => JsonDocument.Parse(r.Body).RootElement).ToList();

    [Fact]
    public async Task LoadNotificationsPostsTheCardAndShowsEachActivity()
    {
        AnswerEligibility(PatientId, "Flu vaccine due", "Medication review");

        await _viewModel.LoadNotificationsAsync(NationalId, PharmacyId);

        var request = JsonDocument.Parse(await _backend.WaitForBody("/api/CheckPatientEligibility")).RootElement;
        Assert.Equal(NationalId, request.GetProperty("NationalId").GetString());
        Assert.Equal(PharmacyId, request.GetProperty("PharmacyId").GetGuid());
        Assert.Equal(new[] { "Flu vaccine due", "Medication review" }, _viewModel.Activities.Select(a => a.Message));

        _backend.Answer = _ => (500, "");
        // A 500 from the eligibility call surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _viewModel.LoadNotificationsAsync(NationalId, PharmacyId));
    }

    [Fact]
    public async Task NavigateOpensThePatientAndReportsTheClick()
    {
        AnswerEligibility(PatientId, "Flu vaccine due");
        await _viewModel.LoadNotificationsAsync(NationalId, PharmacyId);
        var activity = _viewModel.Activities.Single();

        activity.NavigateCommand.Execute(null);

        var body = JsonDocument.Parse(await _backend.WaitForBody("/api/UpdateClickedActivity")).RootElement;
        // The patient page is the base URL joined with "pharmacist/contacts/{patient}/true".
        Assert.Equal(new[] { $"{_backend.BaseUrl}pharmacist/contacts/{PatientId}/true" }, _browser.Urls);
        Assert.Equal(PatientId.ToString(), body.GetProperty("patientId").GetString());
        Assert.Equal(activity.ActivityId.ToString(), body.GetProperty("activityId").GetString());
        var properties = body.GetProperty("properties");
        Assert.Equal("true", properties.GetProperty("IsClicked").GetString());
        // Only requires a parseable date, since the click time is not fixed.
        Assert.True(DateTime.TryParse(properties.GetProperty("ClickedTimestamp").GetString(), out _));
    }

    [Fact]
    public async Task NavigateWithoutPatientOpensAndPostsNothing()
    {
        // Guid.Empty as patient id means no known patient: nothing is opened and nothing is
        // posted.
        AnswerEligibility(Guid.Empty, "Flu vaccine due");
        await _viewModel.LoadNotificationsAsync(NationalId, PharmacyId);

        _viewModel.Activities.Single().NavigateCommand.Execute(null);

        // The click post would be asynchronous, so this waits 200 ms before checking that none
        // came.
        await Task.Delay(200);
        Assert.Empty(_browser.Urls);
        Assert.Empty(ClickedActivityBodies());
    }

    [Fact]
    public async Task CloseDismissesAfterFiveSecondsUnlessUndone()
    {
        AnswerEligibility(PatientId, "Dismissed", "Kept", "Dismissed again");
        await _viewModel.LoadNotificationsAsync(NationalId, PharmacyId);
        var dismissed = _viewModel.Activities[0];
        var kept = _viewModel.Activities[1];
        var again = _viewModel.Activities[2];

        dismissed.CloseCommand.Execute(null);
        kept.CloseCommand.Execute(null);
        again.CloseCommand.Execute(null);
        // IsDeleted is set as soon as Close runs, well before anything is posted.
        Assert.True(dismissed.IsDeleted);
        Assert.True(kept.IsDeleted);
        kept.UndoCommand.Execute(null);
        again.UndoCommand.Execute(null);
        // Dismissed again after its undo: its five seconds start over.
        await Task.Delay(1500);
        again.CloseCommand.Execute(null);

        await _backend.WaitForBody("/api/UpdateClickedActivity", 8000);
        await Task.Delay(300);
        Assert.Equal(new[] { kept, again }, _viewModel.Activities);
        Assert.False(kept.IsDeleted);
        // Single: kept was undone, so its close never posts, and again's first close was cancelled
        // by its undo.
        var body = Assert.Single(ClickedActivityBodies());
        Assert.Equal(dismissed.ActivityId.ToString(), body.GetProperty("activityId").GetString());
        Assert.Equal("true", body.GetProperty("properties").GetProperty("IsDeleted").GetString());

        await Task.Delay(2000);
        Assert.Equal(new[] { kept }, _viewModel.Activities);
        var bodies = ClickedActivityBodies();
        Assert.Equal(2, bodies.Count);
        Assert.Equal(again.ActivityId.ToString(), bodies[1].GetProperty("activityId").GetString());
    }

    [Fact]
    public async Task FailingClickUpdateThrows()
    {
        _backend.Answer = _ => (404, "");
        var service = new NotificationService(Options.Create(_backend.Settings));

        // ThrowsAsync requires the exact type, so a 404 here must raise a plain Exception, not a
        // subclass.
        await Assert.ThrowsAsync<Exception>(() => service.SubmitClickedActivityAsync(
            PatientId.ToString(), Guid.NewGuid().ToString(), new Dictionary<string, string> { { "IsDeleted", "true" } }));
    }

    private sealed class RecordingBrowser : IBrowserService
    {
        public List<string> Urls { get; } = new();

        /// <summary>
        /// Records the URL instead of opening a browser; privateMode is ignored.
        /// </summary>
        public void OpenBrowser(string url, bool privateMode) => Urls.Add(url);
    }
}
