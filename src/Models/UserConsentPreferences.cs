using System;

namespace zalvimex.eid.reader.Models
{
    /// <summary>
    /// Each flag is stored separately; a false value alone cannot show whether consent was revoked
    /// or never given.
    /// </summary>
    public class UserConsentPreferences
    {
        public bool services { get; set; }                      // messages about services (e.g. vaccination, medication)
        public bool pharmacyMarketing { get; set; }             // marketing from this pharmacy
        public bool thirdPartyMarketing { get; set; }           // marketing from other third parties
        public string legalBasis { get; set; }
        public string updatedBy { get; set; }
        public DateTime? dateTimeConsentUpdated { get; set; }   // local datetime of this update
    }
}
