/*
 * Checks how patient data crosses JSON: a patient built from token claims must serialize with
 * camelCase names, numeric enums and one default consent; gender text must read back into the
 * enum; and the date converter must round-trip ISO dates.
 */
using System.Text.Json;
using Egelke.Eid.Client.Model;
using zalvimex.eid.reader.Models;

namespace zalvimex.eid.reader.Tests;

public class PatientDtoTests
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, which the property
    /// lookups below rely on.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public void OpenProfileSendsThePatientWithDefaultConsent()
    {
        var pharmacyId = Guid.NewGuid();
        // The claims read back from this token feed the default consent, so the performer and
        // pharmacy asserted below come from here.
        string token = HelperTests.Jwt($"{{\"sub\":\"apotheker\",\"id_pharmacy\":\"{pharmacyId}\"}}");
        var patient = new PatientDTO
        {
            FirstName = "Anna",
            NationalId = "85041212369",
            Gender = Helper.ToZalvimexEnumGender(Gender.Female),
            Consents = AcceptConsentRequestDTO.CreateDefaultConsentDTO(Helper.GetUserClaim(token, "sub"), Helper.GetUserClaim(token, "id_pharmacy"))
        };

        var json = JsonDocument.Parse(JsonSerializer.Serialize(patient, Web)).RootElement;

        // Female is expected to serialize as the number 2, not as text.
        Assert.Equal(2, json.GetProperty("gender").GetInt32());
        var consents = json.GetProperty("consents");
        Assert.Equal(pharmacyId, consents.GetProperty("idPharmacy").GetGuid());
        Assert.Equal("apotheker", consents.GetProperty("performerId").GetString());
        var consent = Assert.Single(consents.GetProperty("consents").EnumerateArray());
        Assert.Equal("zalvimex-terms", consent.GetProperty("consentName").GetString());
        Assert.Equal((int)ConsentMethod.OralConsent, consent.GetProperty("method").GetInt32());
        Assert.Equal((int)ConsentStatus.Active, consent.GetProperty("status").GetInt32());

        // A pharmacy claim that is not a GUID gives Guid.Empty instead of throwing.
        Assert.Equal(Guid.Empty, AcceptConsentRequestDTO.CreateDefaultConsentDTO("apotheker", "not-a-guid").IdPharmacy);
    }

    [Theory]
    [InlineData("\"Male\"", ZalvimexGender.Male)]
    [InlineData("\"Female\"", ZalvimexGender.Female)]
    [InlineData("\"male\"", ZalvimexGender.Undefined)]
    public void GenderIsReadFromItsText(string gender, ZalvimexGender expected)
    {
        // Only exact-case names are expected to map, so lowercase male reads as Undefined.
        var patient = JsonSerializer.Deserialize<PatientDTO>($"{{\"id\":\"{Guid.Empty}\",\"gender\":{gender}}}", Web);

        Assert.Equal(expected, patient.Gender);
    }

    [Fact]
    public void DateOnlyRoundTrips()
    {
        var options = new JsonSerializerOptions { Converters = { new DateOnlyJsonConverter() } };
        var date = new DateOnly(1985, 4, 12);

        string json = JsonSerializer.Serialize(date, options);

        // The converter writes a zero-padded year-month-day string, and reading it back must give
        // the same date.
        Assert.Equal("\"1985-04-12\"", json);
        Assert.Equal(date, JsonSerializer.Deserialize<DateOnly>(json, options));
    }
}
