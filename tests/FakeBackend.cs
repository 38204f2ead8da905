using System.Net;
using System.Net.Sockets;
using System.Text;

namespace zalvimex.eid.reader.Tests;

/// <summary>
/// A listener on 127.0.0.1 that records each request and answers what the test gives it.
/// </summary>
public sealed class FakeBackend : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<(string Path, string Body)> _requests = new();

    public FakeBackend()
    {
        // Port 0 makes the OS pick a free port; the probe is stopped so that HttpListener can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in '/'. The trailing slash also lets the client append
        // paths such as "pharmacist/contacts/..." directly.
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Serves in the background so the constructor returns with the listener already accepting
        // requests.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// The status and body answered for a request path.
    /// </summary>
    public Func<string, (int Status, string Body)> Answer { get; set; } = _ => (200, "{}");

    public AppSettings Settings => new()
    {
        ZalvimexCareApi = BaseUrl,
        ZalvimexCareNotificationApi = BaseUrl,
        ZalvimexDigitalApi = BaseUrl,
        ZalvimexWebUrl = BaseUrl,
    };

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate while ServeAsync keeps adding
    /// requests.
    /// </summary>
    public List<(string Path, string Body)> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    /// <summary>
    /// Polls every 20 ms, so the default 5000 ms makes up to 250 checks. Returns the earliest
    /// recorded request to the path.
    /// </summary>
    public async Task<string> WaitForBody(string path, int timeoutMs = 5000)
    {
        for (int waited = 0; waited < timeoutMs; waited += 20)
        {
            var found = Requests.FirstOrDefault(r => r.Path == path);
            // With no match, FirstOrDefault gives the default tuple, whose Path is null.
            if (found.Path != null) return found.Body;
            await Task.Delay(20);
        }
        throw new TimeoutException("No request to " + path);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            string path = context.Request.Url!.AbsolutePath;
            // The request is recorded before Answer runs, so a test sees it whatever status it
            // answers.
            lock (_requests) _requests.Add((path, body));
            var (status, answer) = Answer(path);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
