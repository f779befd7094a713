// STAND-IN, not the product: the game's sign-in service and Discord's authorize page, which these machines cannot reach.
// It serves what DiscordSignInFlow calls, on loopback: GET {base}/v1/config and POST {base}/v1/signin/discord.
// Authorize does what Discord does when the player approves: it issues a one-use code for the flow's redirect; the
// service trades that code for a session token, says whether the account is new, and refuses suspended accounts.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Quavenia.Domain;

namespace Quavenia.Stubs;

public sealed class SignInServiceStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _codes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _accounts = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>Subjects whose sign-in the service refuses with 403.</summary>
    public HashSet<string> Suspended { get; } = new(StringComparer.Ordinal);
    public string ClientId { get; } = "stand-in-client";
    public string BaseUrl { get; }
    /// <summary>The redirect the service hands out: the flow listens here for the browser's return.</summary>
    public string RedirectUri { get; }

    public SignInServiceStandIn()
    {
        BaseUrl = $"http://localhost:{FreePort()}";
        RedirectUri = $"http://localhost:{FreePort()}/callback";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The player approves on the authorize page as <paramref name="subject"/>: the address the browser is sent back
    /// to, with a fresh code and the flow's own state. Refuses an authorize address for another client or redirect.</summary>
    public string Authorize(string authorizeUrl, string subject)
    {
        var code = SessionTokens.NewToken();
        lock (_gate) _codes[code] = subject;
        return Back(authorizeUrl, "code=" + code);
    }

    /// <summary>The player presses Cancel on the authorize page: the browser is sent back with an error.</summary>
    public string Deny(string authorizeUrl) => Back(authorizeUrl, "error=access_denied");

    private string Back(string authorizeUrl, string answer)
    {
        var query = Query(new Uri(authorizeUrl).Query);
        if (query.GetValueOrDefault("client_id") != ClientId || query.GetValueOrDefault("redirect_uri") != RedirectUri)
            throw new InvalidOperationException("The authorize address names another client or redirect.");
        return $"{RedirectUri}?{answer}&state={Uri.EscapeDataString(query["state"])}";
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "GET" && path == "/v1/config")
            return (200, JsonSerializer.Serialize(new { clientId = ClientId, redirectUri = RedirectUri }));
        if (request.HttpMethod != "POST" || path != "/v1/signin/discord")
            return (404, "{}");
        string? code;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            code = JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("code").GetString();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { return (400, "{}"); }
        lock (_gate)
        {
            // A code is good once: it is spent whether or not the account may sign in.
            if (code is null || !_codes.Remove(code, out var subject)) return (401, "{}");
            if (Suspended.Contains(subject)) return (403, "{}");
            var newAccount = _accounts.Add(subject);
            return (200, JsonSerializer.Serialize(new { token = SessionTokens.NewToken(), newAccount }));
        }
    }

    private static Dictionary<string, string> Query(string query) => query.TrimStart('?')
        .Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
