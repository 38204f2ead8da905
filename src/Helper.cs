/*
 * Keeps the signed-in user's token in isolated storage and reads claims out of it. Files go
 * through the per-user, per-application isolated store, and each read or write failure there is
 * written to the console and swallowed, so callers see at most a null result.
 * GetExistingTokenModel loads the stored bytes, unprotects them with DPAPI, deserializes the
 * token, drops it when its iss claim does not match the configured care API, and refreshes it once
 * expired; RefreshToken posts the refresh grant and saves the new token through
 * SaveEncryptedToken. Both GetUserClaim overloads decode the JWT payload by hand.
 */
using Egelke.Eid.Client.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using zalvimex.eid.reader.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace zalvimex.eid.reader
{
    internal static class Helper
    {
        /// <summary>
        /// FileMode.Create replaces any earlier file of that name; an I/O failure is logged and not
        /// rethrown, so the caller cannot tell the save failed.
        /// </summary>
        public static void SaveEncryptedData(byte[] encryptedData, string fileName)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, isoStore))
                {
                    stream.Write(encryptedData, 0, encryptedData.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// Same as SaveEncryptedData but stores the text as UTF-8 bytes, which ReadData turns back
        /// into the same string.
        /// </summary>
        public static void SaveData(string data, string fileName)
        {
            try
            {
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, isoStore))
                {
                    stream.Write(dataBytes, 0, dataBytes.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// FileMode.Open throws when the file does not exist, and the catch turns that into null,
        /// so a missing file and a read error look the same to the caller.
        /// </summary>
        public static string ReadData(string fileName)
        {
            try
            {
                using (IsolatedStorageFile isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Open, isoStore))
                {
                    // The buffer is sized from the stream length, so an empty file gives an empty
                    // string rather than null.
                    byte[] dataBytes = new byte[stream.Length];
                    stream.Read(dataBytes, 0, dataBytes.Length);
                    return Encoding.UTF8.GetString(dataBytes);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Byte counterpart of ReadData: null for a missing file or any error, an empty array for
        /// an empty file; GetExistingTokenModel treats both as no token.
        /// </summary>
        public static byte[] ReadEncryptedData(string fileName)
        {
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Open, isoStore))
                {
                    byte[] dataBytes = new byte[stream.Length];
                    stream.Read(dataBytes, 0, dataBytes.Length);
                    return dataBytes;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Returns null whenever no usable token exists: missing or empty file, JSON that
        /// deserializes to null, an iss mismatch, or any exception while unprotecting, parsing or
        /// refreshing. An expired token is replaced by whatever RefreshToken returns, which is
        /// itself null when the refresh fails.
        /// </summary>
        public static async Task<ZalvimexToken> GetExistingTokenModel()
        {
            ZalvimexToken tokenModel = null;
            try
            {
                byte[] encryptedToken = Helper.ReadEncryptedData(Helper.IsolatedTokenStorageFileName);

                if (encryptedToken == null || encryptedToken.Length == 0)
                {
                    return tokenModel;
                }

                // Unprotect uses CurrentUser scope and no extra entropy; bytes that fail to
                // decrypt throw, and the catch below then yields null.
                byte[] tokenData = ProtectedData.Unprotect(encryptedToken, null, DataProtectionScope.CurrentUser);

                string tokenJson = Encoding.UTF8.GetString(tokenData);

                tokenModel = JsonSerializer.Deserialize<ZalvimexToken>(tokenJson);

                if (tokenModel == null)
                {
                    return tokenModel;
                }

                if (!string.IsNullOrWhiteSpace(tokenModel.access_token))
                {
                    // The string overload decodes this token directly, whereas the parameterless
                    // overload would call back into this method; a malformed access token throws
                    // and ends in the catch.
                    string claimIss = GetUserClaim(tokenModel.access_token, "iss");
                    using (IServiceScope scope = App.scopeFactory.CreateScope())
                    {
                        AppSettings settings = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value;
                        // The iss claim must appear inside ZalvimexCareApi, so a token issued by
                        // another environment is dropped. A token without an iss claim is kept.
                        if (claimIss != null && !string.IsNullOrWhiteSpace(claimIss) && !settings.ZalvimexCareApi.Contains(claimIss))
                        {
                            return null;
                        }
                    }

                }
                if (tokenModel.HasExpired())
                {
                    tokenModel = await RefreshToken(tokenModel.refresh_token);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // A token whose claims could not be checked is not used.
                tokenModel = null;
            }
            return tokenModel;
        }
        /// <summary>
        /// Returns the new token, or null when the request, the status check or the parsing fails;
        /// the token file is only rewritten after a successful response, so a failed refresh leaves
        /// the old token on disk.
        /// </summary>
        public static async Task<ZalvimexToken> RefreshToken(string refreshToken)
        {
            ZalvimexToken tokenObject = null;
            try
            {
                using var client = new System.Net.Http.HttpClient();
                client.DefaultRequestHeaders.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

                var keyValues = new List<KeyValuePair<string, string>>();
                keyValues.Add(new KeyValuePair<string, string>("client_id", "Zalvimex"));
                keyValues.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
                keyValues.Add(new KeyValuePair<string, string>("refresh_token", refreshToken));

                using (IServiceScope scope = App.scopeFactory.CreateScope())
                {
                    AppSettings settings = scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value;

                    // The path is appended straight onto ZalvimexCareApi, so that setting must end
                    // with a slash to form a valid token URL.
                    using var response = await client.PostAsync(new Uri(settings.ZalvimexCareApi + "connect/token"), new FormUrlEncodedContent(keyValues));
                    // A refused refresh answers an error body, which is neither saved nor returned.
                    response.EnsureSuccessStatusCode();
                    string responseJson = await response.Content.ReadAsStringAsync();
                    tokenObject = System.Text.Json.JsonSerializer.Deserialize<ZalvimexToken>(responseJson);
                    // created is set from the local clock after deserialization, overwriting any
                    // value the response carried, and is saved along with the token.
                    tokenObject.created = DateTime.Now;
                    SaveEncryptedToken(tokenObject);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return tokenObject;
        }
        /// <summary>
        /// Serializes the whole token to JSON, encrypts it with DPAPI in LocalMachine scope and
        /// overwrites the token file; Serialize or Protect failures propagate to the caller, while
        /// write failures are only logged by SaveEncryptedData.
        /// </summary>
        public static void SaveEncryptedToken(ZalvimexToken tokenObject)
        {
            string serializedToken = JsonSerializer.Serialize(tokenObject);
            byte[] tokenBytes = Encoding.UTF8.GetBytes(serializedToken);
            byte[] encryptedToken = ProtectedData.Protect(tokenBytes, null, DataProtectionScope.LocalMachine);
            Helper.SaveEncryptedData(encryptedToken, Helper.IsolatedTokenStorageFileName);
        }
        /// <summary>
        /// Extension method; every value other than Male and Female, including values outside the
        /// enum, maps to Undefined.
        /// </summary>
        public static ZalvimexGender ToZalvimexEnumGender(this Gender gender)
        {
            switch (gender)
            {
                case Gender.Male:
                    return ZalvimexGender.Male;
                case Gender.Female:
                    return ZalvimexGender.Female;
                default:
                    return ZalvimexGender.Undefined;
            }
        }
        /// <summary>
        /// Loads the stored token through GetExistingTokenModel, which may trigger a refresh, then
        /// decodes its access token payload; returns null when no token is available.
        /// </summary>
        public static async Task<string> GetUserClaim(string claimType = "sub")
        {
            var tokenModel = await Helper.GetExistingTokenModel();
            var jwtToken = tokenModel?.access_token;
            
            if (jwtToken == null)
            {
                return null;
            }
            // Check if the token is valid
            if (string.IsNullOrWhiteSpace(jwtToken))
            {
                return null; // Invalid token format
            }
            // Split the token into its header, payload, and signature parts
            var tokenParts = jwtToken.Split('.');
            if (tokenParts.Length != 3)
            {
                return null; // Invalid token format
            }

            // Decode the Base64url-encoded payload: '-' and '_' stand for '+' and '/'
            var base64EncodedPayload = tokenParts[1].Replace('-', '+').Replace('_', '/');

            // Add padding to the Base64 string if needed
            base64EncodedPayload = base64EncodedPayload.PadRight(base64EncodedPayload.Length + (4 - base64EncodedPayload.Length % 4) % 4, '=');

            // Padding example: a 10-character payload gives (4 - 10 % 4) % 4 = 2 and becomes 12
            // characters, while one of 12 gives 0 and is unchanged. FromBase64String and
            // JsonDocument.Parse throw on malformed input and nothing here catches it, so the
            // exception reaches the caller.
            var payloadBytes = Convert.FromBase64String(base64EncodedPayload);
            using var payload = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));

            // Try to retrieve the requested claim from the payload
            if (payload.RootElement.TryGetProperty(claimType, out var claimElement))
            {
                // GetString throws InvalidOperationException when the claim is not a JSON string,
                // such as a numeric exp or an array-valued aud, so only string claims can be read
                // this way.
                return claimElement.GetString();
            }

            return null; // Claim not found
        }
        /// <summary>
        /// Works on the token passed in without touching storage, with the same checks, results and
        /// exceptions as the parameterless overload.
        /// </summary>
        public static string GetUserClaim(string jwtToken, string claimType = "sub")
        {
            if (jwtToken == null)
            {
                return null;
            }
            // Check if the token is valid
            if (string.IsNullOrWhiteSpace(jwtToken))
            {
                return null; // Invalid token format
            }
            // Split the token into its header, payload, and signature parts
            var tokenParts = jwtToken.Split('.');
            if (tokenParts.Length != 3)
            {
                return null; // Invalid token format
            }

            // Decode the Base64url-encoded payload: '-' and '_' stand for '+' and '/'
            var base64EncodedPayload = tokenParts[1].Replace('-', '+').Replace('_', '/');

            // Add padding to the Base64 string if needed
            base64EncodedPayload = base64EncodedPayload.PadRight(base64EncodedPayload.Length + (4 - base64EncodedPayload.Length % 4) % 4, '=');

            // A payload whose length leaves remainder 1 modulo 4 gets three '=' added and is still
            // not valid Base64, so it throws here.
            var payloadBytes = Convert.FromBase64String(base64EncodedPayload);
            using var payload = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));

            // Try to retrieve the requested claim from the payload
            if (payload.RootElement.TryGetProperty(claimType, out var claimElement))
            {
                return claimElement.GetString();
            }

            return null; // Claim not found
        }
        public const string EVENT_SCHEDULE = "Schedule";
        public const string EVENT_FOLLOWUP = "medication-followup-home-page";
        public const string EVENT_PATIENT = "patient";
        /// <summary>
        /// Fixed file names inside isolated storage; the token file is written by
        /// SaveEncryptedToken and read by GetExistingTokenModel, so renaming it makes an already
        /// stored token unreachable.
        /// </summary>
        public static readonly string IsolatedTokenStorageFileName = "f89925312102b3ac218837c4f74d9dd854f22077c5cf25dc0cbc57f5f06c3792.dat";
        public static readonly string IsolatedAuthDataStorageFileName = "d89925312102b3ac218837c4f74d9dd854f22077c5cf25dc0cbc27f5f06c3792.dat";
    }
}
