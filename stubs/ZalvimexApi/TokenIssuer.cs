// Stand-in for the Zalvimex backend server: the sign-in service's tokens, held in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalvimexApi;

/// <summary>
/// Issues signed JWT access tokens and refresh tokens, and knows which ones it issued.
/// </summary>
internal class TokenIssuer
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, (User User, DateTimeOffset Expires)> _access = new();
    private readonly ConcurrentDictionary<string, User> _refresh = new();

    public object Issue(User user, string issuer)
    {
        var expires = DateTimeOffset.UtcNow.Add(Lifetime);
        string header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        string payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            iss = issuer,
            sub = user.UserName,
            id_pharmacy = user.PharmacyId,
            exp = expires.ToUnixTimeSeconds()
        }));
        string signature = Base64Url(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes($"{header}.{payload}")));
        string accessToken = $"{header}.{payload}.{signature}";
        string refreshToken = Base64Url(RandomNumberGenerator.GetBytes(32));
        _access[accessToken] = (user, expires);
        _refresh[refreshToken] = user;
        return new
        {
            access_token = accessToken,
            refresh_token = refreshToken,
            expires_in = (int)Lifetime.TotalSeconds,
            token_type = "Bearer"
        };
    }

    /// <summary>
    /// The user of an access token that was issued here and has not expired, or null.
    /// </summary>
    public User? UserOf(string accessToken)
    {
        return _access.TryGetValue(accessToken, out var entry) && entry.Expires > DateTimeOffset.UtcNow ? entry.User : null;
    }

    /// <summary>
    /// Takes a refresh token that was issued here; each one is used once.
    /// </summary>
    public User? Redeem(string refreshToken)
    {
        return _refresh.TryRemove(refreshToken, out var user) ? user : null;
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
