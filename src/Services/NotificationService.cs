/*
 * Calls the notification API over HTTP. One POST checks a patient's eligibility and returns their
 * activities; another reports a click on an activity or its dismissal. Each instance builds its
 * own HttpClient, and both requests form their URL by appending a path to the configured base
 * address.
 */
using zalvimex.eid.reader.Models;
using zalvimex.eid.reader.Services.Interfaces;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json;

namespace zalvimex.eid.reader.Services;

public class NotificationService : INotificationService
{
    private readonly HttpClient _httpClient;
    private readonly AppSettings _settings;

    public NotificationService(IOptions<AppSettings> settings)
    {
        _httpClient = new HttpClient();
        _settings = settings.Value;
    }

    public async Task<EligibilityResponseModel> CheckPatientEligibilityAsync(string nationalId, Guid pharmacyId)
    {
        var requestObject = new EligibilityRequestModel
        {
            NationalId = nationalId,
            PharmacyId = pharmacyId
        };

        // Newtonsoft keeps the PascalCase property names here, while PostAsJsonAsync below uses
        // web defaults with camelCase names.
        var content = new StringContent(JsonConvert.SerializeObject(requestObject), Encoding.UTF8, "application/json");
        // ZalvimexCareNotificationApi must end with a slash because the path is appended as is.
        var response = await _httpClient.PostAsync($"{_settings.ZalvimexCareNotificationApi}api/CheckPatientEligibility", content);

        // A non-success status throws HttpRequestException here, so the caller gets no partial
        // result.
        response.EnsureSuccessStatusCode();

        return JsonConvert.DeserializeObject<EligibilityResponseModel>(await response.Content.ReadAsStringAsync());
    }
    public async Task SubmitClickedActivityAsync(string patientId, string activityId, Dictionary<string, string> properties)
    {
        var requestPayload = new ClickedUpdateRequest
        {
            PatientId = patientId,
            ActivityId = activityId,
            Properties = properties
        };

        var response = await _httpClient.PostAsJsonAsync($"{_settings.ZalvimexCareNotificationApi}api/UpdateClickedActivity", requestPayload);

        // A failure is logged and then thrown as a plain Exception carrying the status code.
        if (!response.IsSuccessStatusCode)
        {
            Logger.LogError($"Failed to update clicked activity: {response.StatusCode}");
            throw new Exception($"Failed to update clicked activity: {response.StatusCode}");
        }
    }
}
