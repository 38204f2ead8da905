/*
 * Async contract for checking a patient's eligibility by national ID at one pharmacy, and for
 * reporting a clicked activity together with string properties.
 */
using zalvimex.eid.reader.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace zalvimex.eid.reader.Services.Interfaces
{

    public interface INotificationService
    {
        Task<EligibilityResponseModel> CheckPatientEligibilityAsync(string nationalId, Guid pharmacyId);
        Task SubmitClickedActivityAsync(string patientId, string activityId, Dictionary<string, string> properties);
    }
}
