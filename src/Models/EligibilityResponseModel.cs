/*
 * Reply to the eligibility check: the patient Guid, a numeric Color, and the activities to show,
 * each with a type and a message.
 */
namespace zalvimex.eid.reader.Models;

public class EligibilityResponseModel
{
    public Guid idPatient { get; set; }
    public int Color { get; set; }
    public List<ActivityDetail> Activities { get; set; }
}

public class ActivityDetail
{
    public Guid ActivityId { get; set; }
    public string ActivityType { get; set; }
    public string Message { get; set; }
}
