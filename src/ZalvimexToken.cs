namespace zalvimex.eid.reader;

/// <summary>
/// The token endpoint's JSON. The property names are the wire names, read with System.Text.Json's
/// defaults; created is stamped by the callers when the token arrives.
/// </summary>
public class ZalvimexToken
{
    public string access_token { get; set; }
    public string refresh_token { get; set; }
    /// <summary>
    /// Lifetime in seconds, counted from created.
    /// </summary>
    public int expires_in { get; set; }
    public string token_type { get; set; }
    public DateTime created { get; set; }

    public bool HasExpired()
    {
        return DateTime.Now >= created.AddSeconds(expires_in);
    }
}
