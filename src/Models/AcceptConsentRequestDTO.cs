/*
 * Data shapes for a consent-acceptance request: one subject, its source and performer, a pharmacy
 * Guid, and a list of named consents, each with a method and a status. A factory fills in the
 * common eID case.
 */
namespace zalvimex.eid.reader.Models
{
    public class AcceptConsentRequestDTO
{
    public Guid SubjectId { get; set; }
    public ConsentSource Source { get; set; }
    public string SubjectType { get; set; }
    public List<ConsentByNameDTO> Consents { get; set; } = new();
    public string? PerformerId { get; set; }
    public string? PerformerType { get; set; }
    public Guid IdPharmacy { get; set; }

    /// <summary>
    /// Builds one active oral "zalvimex-terms" consent, with SubjectId starting as Guid.Empty.
    /// </summary>
    public static AcceptConsentRequestDTO CreateDefaultConsentDTO(string? performerId = null, string? pharmacyId = null)
    {
        var pharmacyGuid = Guid.Empty;
        // TryParse sets pharmacyGuid to Guid.Empty when pharmacyId is null or is not a Guid, so a
        // bad pharmacy ID gives an empty Guid rather than an exception.
        Guid.TryParse(pharmacyId, out pharmacyGuid);
        return new AcceptConsentRequestDTO
        {
            SubjectId = Guid.Empty,
            Source = ConsentSource.Eid,
            SubjectType = "Patient",
            PerformerId = performerId,
            PerformerType = "Pharmacist",
            IdPharmacy = pharmacyGuid,
            Consents = new List<ConsentByNameDTO>
            {
                new ConsentByNameDTO
                {
                    ConsentName = "zalvimex-terms",
                    Method = ConsentMethod.OralConsent,
                    Status = ConsentStatus.Active  
                }
            }
        };
    }
}

/// <summary>
/// One entry of Consents, naming a consent and saying how it was given and with what status.
/// </summary>
public class ConsentByNameDTO
{
    public string ConsentName { get; set; }
    public ConsentMethod Method { get; set; }
    public ConsentStatus Status { get; set; }
}
}
