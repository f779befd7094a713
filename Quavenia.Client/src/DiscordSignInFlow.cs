/*
 * Gets a Discord authorization code through a browser redirect to a local loopback listener, then
 * trades it with the game's sign-in service for a session token. SignInAsync drives the steps in
 * order: it reads the client id and redirect URI from /v1/config, checks the redirect with
 * TryReadLoopbackRedirect, and starts a TcpListener. It then opens the browser at
 * BuildAuthorizeUrl and passes each incoming request line to ParseCallback until a code arrives.
 * Last, it posts the code to /v1/signin/discord. The random state from NewState is the one value
 * that links the authorize URL to the callback check. Handled failures come back as a
 * SignInOutcome with a message for the player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Quavenia.Domain;

namespace Quavenia.Client;

// The "Sign in with Discord" loopback flow. It runs before the game connects, so it's
// pure async with no Godot threading to manage.
public static class DiscordSignInFlow
{
    /// <summary>
    /// Encodes 32 random bytes as base64url without padding: '+' and '/' become '-' and '_', and
    /// the single trailing '=' is trimmed. The result is 43 characters that can go in a query
    /// string without escaping.
    /// </summary>
    public static string NewState() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // prompt=none: a user who has already authorized isn't shown the consent screen again.
    // identify is all we ask for.
    public static string BuildAuthorizeUrl(string clientId, string redirectUri, string state) =>
        "https://discord.com/oauth2/authorize" +
        "?client_id=" + Uri.EscapeDataString(clientId) +
        "&response_type=code" +
        "&scope=identify" +
        "&prompt=none" +
        "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
        "&state=" + Uri.EscapeDataString(state);

    /// <summary>
    /// An authorization code must be 8 to 256 characters drawn from letters, digits, '.', '_', '~'
    /// and '-'. Any other code is reported as Invalid and never forwarded to the server.
    /// </summary>
    static readonly Regex CodePattern = new("^[A-Za-z0-9._~-]{8,256}$", RegexOptions.Compiled);

    // Parses one request line from the browser arriving at the loopback listener.
    public static CallbackResult ParseCallback(string? requestLine, string expectedState)
    {
        // A line such as "GET /callback?code=abc&state=xyz HTTP/1.1" splits into method, target
        // and version. A null line becomes "", which gives one element and so NotCallback.
        var firstLine = (requestLine ?? "").Split(' ');
        if (firstLine.Length < 2 || firstLine[0] != "GET")
            return new CallbackResult(CallbackKind.NotCallback);

        var target = firstLine[1];
        var queryCut = target.IndexOf('?');
        var path = queryCut < 0 ? target : target[..queryCut];
        // Other paths, such as a browser's favicon request, return NotCallback. The caller answers
        // them with 404 and keeps waiting.
        if (path != "/callback")
            return new CallbackResult(CallbackKind.NotCallback);

        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (queryCut >= 0)
        {
            // Empty pairs from "&&" are dropped, and a name with no '=' maps to "". Only the first
            // occurrence of each name is kept, so a later repeated "state" or "code" cannot
            // override it. Only values get '+' turned into a space before unescaping.
            foreach (var pair in target[(queryCut + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = Uri.UnescapeDataString(equals < 0 ? pair : pair[..equals]);
                if (!query.ContainsKey(name))
                    query[name] = equals < 0 ? "" : Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
            }
        }

        // state first: with the wrong state nothing else on the request is trusted.
        if (!query.TryGetValue("state", out var returnedState) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(returnedState), Encoding.UTF8.GetBytes(expectedState)))
            return new CallbackResult(CallbackKind.Invalid);

        // The error parameter counts only after the state has matched, so an unrelated local
        // request cannot end the sign-in as Denied.
        if (query.ContainsKey("error"))
            return new CallbackResult(CallbackKind.Denied);

        // A missing or malformed code is Invalid, and SignInAsync keeps listening after it.
        if (!query.TryGetValue("code", out var code) || !CodePattern.IsMatch(code))
            return new CallbackResult(CallbackKind.Invalid);

        return new CallbackResult(CallbackKind.Code, code);
    }

    // The page the browser is left on after Discord redirects back.
    public static string ResponsePage(bool success) =>
        "<!doctype html><meta charset=utf-8><title>Vallero</title>" +
        "<body style=\"font-family:sans-serif;text-align:center;margin-top:20vh\">" +
        $"<h2>{(success ? "Signed in. You can close this tab and return to Vallero." : "Sign-in was not completed. Close this tab and try again from Vallero.")}</h2></body>";

    // Discord registers the exact redirect URI, including the port. Anything that is not
    // exactly the host's own loopback with /callback means a stale or hostile settings
    // response: never listen on it and never send a browser to it.
    public static bool TryReadLoopbackRedirect(string? redirectUri, out int port)
    {
        // The out value is 0 on every false return.
        port = 0;
        // Only plain http to a loopback host is accepted, because the listener answers with plain
        // HTTP on the local machine.
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
            return false;

        if (uri.Port is < 1024 or > 65535 || uri.AbsolutePath != "/callback")
            return false;

        port = uri.Port;
        return true;
    }

    /// <summary>
    /// The timeout covers only the wait for the browser callback. The cancel token covers every
    /// network step. openBrowser returns false to abort, and log receives an event name and a
    /// payload.
    /// </summary>
    public static async Task<SignInOutcome> SignInAsync(System.Net.Http.HttpClient http, string signInUrl,
        Func<string, bool> openBrowser, TimeSpan timeout, Action<string, object> log,
        CancellationToken cancel = default)
    {
        string baseUrl = signInUrl.TrimEnd('/');

        // 1. Where to send the player.
        string clientId;
        string redirectUri;
        try
        {
            using var response = await http.GetAsync(baseUrl + "/v1/config", cancel);
            if (!response.IsSuccessStatusCode)
                return new SignInOutcome(null, "The sign-in service is not available right now. Try again in a minute.");
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            // GetProperty throws KeyNotFoundException for a missing property and GetString throws
            // InvalidOperationException for a non-string value. Both are caught below and reported
            // as unreachable.
            clientId = body.RootElement.GetProperty("clientId").GetString() ?? "";
            redirectUri = body.RootElement.GetProperty("redirectUri").GetString() ?? "";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            return new SignInOutcome(null, "Could not reach the sign-in service. Check your internet or VPN connection.");
        }

        // Bad settings are rejected before any socket is opened or any browser is sent anywhere.
        if (clientId.Length == 0 || !TryReadLoopbackRedirect(redirectUri, out var loopbackPort))
            return new SignInOutcome(null, "The sign-in service sent settings this client cannot use.");

        // 2. Listen before opening the browser, so a fast redirect is never missed.
        var state = NewState();
        TcpListener listener;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, loopbackPort);
            // A backlog of one pending connection is enough, since connections are handled one at
            // a time.
            listener.Start(1);
        }
        catch (SocketException)
        {
            return new SignInOutcome(null,
                $"Port {loopbackPort} on this computer is busy, so Discord cannot return to the game. Close the program using it and try again.");
        }

        string? code = null;
        try
        {
            // The browser opens only after the listener is running. On a false return, the finally
            // block still stops the listener.
            if (!openBrowser(BuildAuthorizeUrl(clientId, redirectUri, state)))
                return new SignInOutcome(null, "The browser could not be opened.");
            log("client_signin_waiting", new { loopbackPort = loopbackPort });

            // The linked source fires on either the timeout or the caller's token. The catch below
            // uses cancel.IsCancellationRequested to tell the two apart.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            deadline.CancelAfter(timeout);

            while (code is null)
            {
                using var connection = await listener.AcceptTcpClientAsync(deadline.Token);
                connection.SendTimeout = connection.ReceiveTimeout = 5000;
                var stream = connection.GetStream();

                var buffer = new byte[4096];
                // Only one read of up to 4096 bytes is made, and only its first line is used, so
                // the request line must arrive in that first read.
                var read = await stream.ReadAsync(buffer, deadline.Token);
                var request = Encoding.ASCII.GetString(buffer, 0, read);
                var requestLine = request.Split(["\r\n"], StringSplitOptions.None)[0];

                var result = ParseCallback(requestLine, state);
                var success = result.Kind == CallbackKind.Code;
                // NotCallback gets a 404 with an empty body. Invalid and Denied get the failure
                // page with 200, and Code gets the success page.
                var page = result.Kind == CallbackKind.NotCallback ? "" : ResponsePage(success);
                var status = result.Kind == CallbackKind.NotCallback ? "404 Not Found" : "200 OK";
                // Content-Length counts the page's UTF-8 bytes, not its characters. Connection:
                // close matches the fact that each connection is disposed after one response.
                var raw = $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: {Encoding.UTF8.GetByteCount(page)}\r\n\r\n";
                await stream.WriteAsync(Encoding.UTF8.GetBytes(raw + page), deadline.Token);

                // Denied ends the flow, while Invalid goes back to waiting for another connection.
                if (result.Kind == CallbackKind.Denied)
                    return new SignInOutcome(null, "Discord sign-in was cancelled in the browser.");
                if (success)
                    code = result.Code;
                // NotCallback and Invalid loop: favicon noise and stray local requests must
                // not consume the one real attempt.
            }
        }
        catch (OperationCanceledException)
        {
            // Only the caller's own cancellation sets the Cancelled flag. A deadline that fires on
            // its own is reported as a timeout.
            return cancel.IsCancellationRequested
                ? new SignInOutcome(null, "Sign-in cancelled.", Cancelled: true)
                : new SignInOutcome(null, "Discord sign-in timed out. Try again.");
        }
        catch (Exception e) when (e is IOException or SocketException)
        {
            return new SignInOutcome(null, "The Discord sign-in was interrupted.");
        }
        finally
        {
            // The listener is stopped on every way out of the try, including success, so the port
            // is freed before the code exchange.
            listener.Stop();
        }

        // 3. Trade the code for the game's session ticket.
        try
        {
            // code is non-null here because the loop exits only with code set or through a return
            // or exception.
            var requestBody = JsonSerializer.Serialize(new { code = code! });
            using var response = await http.PostAsync(baseUrl + "/v1/signin/discord",
                new StringContent(requestBody, Encoding.UTF8, "application/json"), cancel);
            // A config or token failure names what the player can do about it; a bare "try again"
            // after the browser already approved would be a dead end.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return new SignInOutcome(null, "Too many attempts. Wait a minute and try again.");
            // Statuses are checked in order: 429, then 503, then 403. Only after those does any
            // other non-success status get the generic message.
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                return new SignInOutcome(null, "Sign-in is unavailable right now. Try again in a minute.");
            if (response.StatusCode == HttpStatusCode.Forbidden)
                return new SignInOutcome(null, "This account is suspended and cannot sign in. Write to support@studio.example if you think this is a mistake.");
            if (!response.IsSuccessStatusCode)
                return new SignInOutcome(null, "Sign-in was not accepted. Try again.");
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            var token = body.RootElement.GetProperty("token").GetString();
            // newAccount is true only when the property exists and is the JSON literal true. If
            // the property is absent or holds any other value, it is false.
            var newAccount = body.RootElement.TryGetProperty("newAccount", out var flag) &&
                             flag.ValueKind == JsonValueKind.True;
            // The token is kept only if SessionTokens.LooksLikeToken accepts it. Otherwise the
            // answer is reported as unusable.
            return SessionTokens.LooksLikeToken(token)
                ? new SignInOutcome(token, null, newAccount)
                : new SignInOutcome(null, "The sign-in service sent an answer this client cannot use.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            return new SignInOutcome(null, "The sign-in service could not be reached.");
        }
    }
}
