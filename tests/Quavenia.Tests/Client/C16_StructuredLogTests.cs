/*
 * Checks that the structured log appends one JSON object per Write call to the file named by the
 * QUAVENIA_LOG_FILE environment variable. Session tokens, a mail address inside free text and the
 * value under a code key must never reach the file. The other detail fields keep their JSON types.
 */
using System.Text.Json;
using Quavenia.Client;
using Quavenia.Domain;

namespace Quavenia.Tests.Client;

public sealed class C16_StructuredLogTests
{
    [Fact]
    public void C16_StructuredLog_AppendsOneRedactedJsonLinePerRecord()
    {
        // A fresh folder under the temp path keeps runs apart; Write must create it, because the
        // test never does.
        var path = Path.Combine(Path.GetTempPath(), $"quavenia-log-{Guid.NewGuid():N}", "client.log");
        var token = SessionTokens.NewToken();
        Environment.SetEnvironmentVariable("QUAVENIA_LOG_FILE", path);
        // The variable is cleared in finally so that no later code writes into this test's file.
        try
        {
            StructuredLog.Write("info", "client_signin_done", "c-1", new { authToken = token, port = 50123 });
            StructuredLog.Write("warn", "client_note", "c-2", new { text = $"mail me at someone@example.org, ticket {token}", code = "abcdefgh" });
        }
        finally { Environment.SetEnvironmentVariable("QUAVENIA_LOG_FILE", null); }

        var lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        // The token must be gone both from its own field and from inside the free text of the
        // second record.
        Assert.All(lines, line => Assert.DoesNotContain(token, line));
        Assert.DoesNotContain("someone@example.org", lines[1]);
        Assert.DoesNotContain("abcdefgh", lines[1]);
        var first = JsonDocument.Parse(lines[0]).RootElement;
        // Each line holds event, correlationId and a details object, and the port stays a number.
        Assert.Equal(("client_signin_done", "c-1", 50123), (first.GetProperty("event").GetString(),
            first.GetProperty("correlationId").GetString(), first.GetProperty("details").GetProperty("port").GetInt32()));
        // Deletes the whole generated folder, not just the file.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
