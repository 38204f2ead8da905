/*
 * Enumerations for gender, consent source, consent method, consent status and language, each with
 * explicit numeric values so that stored or sent numbers stay fixed even if members are reordered.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace zalvimex.eid.reader.Models;
// ReSharper disable InconsistentNaming

[JsonConverter(typeof(GenderConverter))]
public enum ZalvimexGender { Male = 1, Female = 2, Undefined = 3 }

public enum ConsentSource
{
    Eid = 0
}

public enum ConsentMethod
{
    WrittenConsent = 0,
    DigitalSignature = 1,
    EidConsent = 2,
    Checkbox = 3,
    OralConsent = 4,
    PreExistingAgreement = 5,
    Unsubscribe = 6,
    Resubscribe = 7,

}

public enum ConsentStatus
{
    Active = 0,
    Revoked = 1, // consent withdrawn
    Declined = 2 // consent not given
}

public enum Language
{
    /// <summary>
    /// Each language carries a culture name through EnumMember, for serializers that read that
    /// attribute; the numeric values run from 0 to 3.
    /// </summary>
    [EnumMember(Value = "nl-BE")]
    Dutch = 0,
    [EnumMember(Value = "fr-BE")]
    French = 1,
    [EnumMember(Value = "en-US")]
    English = 2,
    [EnumMember(Value = "de-DE")]
    German = 3,
}
