using System.Text;
using Egelke.Eid.Client.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using zalvimex.eid.reader.Models;

namespace zalvimex.eid.reader.Tests;

public class HelperTests
{
    /// <summary>
    /// Base64url: padding is stripped, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Base64Url(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The signature segment is a fixed string; these tests only read claims from the payload.
    /// </summary>
    internal static string Jwt(string payloadJson) => $"{Base64Url("{\"alg\":\"HS256\"}")}.{Base64Url(payloadJson)}.c2ln";

    [Fact]
    public void GetUserClaimReadsThePayload()
    {
        // 38 bytes of JSON: the unpadded payload needs padding back to a multiple of four.
        string token = Jwt("{\"sub\":\"pharmacist\",\"id_pharmacy\":\"a\"}");
        // 38 bytes encode to 51 characters plus one '=', so the trimmed payload has length % 4 ==
        // 3.
        string payload = token.Split('.')[1];
        Assert.NotEqual(0, payload.Length % 4);

        Assert.Equal("pharmacist", Helper.GetUserClaim(token, "sub"));
        Assert.Equal("a", Helper.GetUserClaim(token, "id_pharmacy"));
        Assert.Null(Helper.GetUserClaim(token, "email"));
        // With only two segments, the claim is not found and null comes back.
        Assert.Null(Helper.GetUserClaim($"{payload}.c2ln", "sub"));

        // A payload in base64url: this one holds a '_' where plain base64 has a '/'.
        string accented = Jwt("{\"sub\":\"pharmacist\",\"name\":\"Chloé\"}");
        Assert.Contains('_', accented.Split('.')[1]);
        Assert.Equal("Chloé", Helper.GetUserClaim(accented, "name"));
    }

    [Fact]
    public async Task RefreshTokenReturnsTheNewTokenAndNullWhenRefused()
    {
        using var backend = new FakeBackend();
        // This is static state: it points the app's scope factory at settings holding the fake
        // backend's URLs.
        App.scopeFactory = new ServiceCollection().AddSingleton(Options.Create(backend.Settings))
            .BuildServiceProvider().GetRequiredService<IServiceScopeFactory>();
        backend.Answer = _ => (200, "{\"access_token\":\"new\",\"refresh_token\":\"r2\",\"expires_in\":3600}");

        var token = await Helper.RefreshToken("r1");

        Assert.Contains("refresh_token=r1", await backend.WaitForBody("/connect/token"));
        Assert.Equal("new", token.access_token);
        // expires_in 3600 from a just-created token, so it has not expired yet.
        Assert.False(token.HasExpired());

        backend.Answer = _ => (400, "{\"error\":\"invalid_grant\"}");
        // A 400 answer on refresh gives null rather than an exception.
        Assert.Null(await Helper.RefreshToken("r2"));
    }

    [Fact]
    public void SavedDataReadsBackAndUnsavedDataIsNull()
    {
        string name = "test-" + Guid.NewGuid();
        // The value comes first and the storage name second. The Guid name keeps runs from reading
        // each other's data.
        Helper.SaveData("Apotheek De Linde", name);

        Assert.Equal("Apotheek De Linde", Helper.ReadData(name));
        Assert.Null(Helper.ReadData("never-" + Guid.NewGuid()));
    }

    [Fact]
    public void TokenExpiresOnceItsLifetimeHasPassed()
    {
        var fresh = new ZalvimexToken { expires_in = 3600, created = DateTime.Now };
        // 3601 seconds old with a 3600-second lifetime, so it is one second past expiry.
        var old = new ZalvimexToken { expires_in = 3600, created = DateTime.Now.AddSeconds(-3601) };

        Assert.False(fresh.HasExpired());
        Assert.True(old.HasExpired());
    }

    [Fact]
    public void CardGenderMapsToTheBackendGender()
    {
        Assert.Equal(ZalvimexGender.Male, Gender.Male.ToZalvimexEnumGender());
        Assert.Equal(ZalvimexGender.Female, Gender.Female.ToZalvimexEnumGender());
        // A value outside the Gender enum maps to Undefined instead of throwing.
        Assert.Equal(ZalvimexGender.Undefined, ((Gender)7).ToZalvimexEnumGender());
    }
}
