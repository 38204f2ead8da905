/*
 * Body posted to the eligibility check, identifying the patient and the pharmacy.
 */
namespace zalvimex.eid.reader.Models;

public class EligibilityRequestModel
{
    public string NationalId { get; set; }
    public Guid PharmacyId { get; set; }
}
