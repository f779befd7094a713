using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Client;

/// <summary>
/// How the client starts, read once from the environment and the command line's user arguments (those after "--"):
/// where the server and the sign-in service are, and which scripted run, if any, replaces normal play.
/// </summary>
public sealed record ClientSettings(
    string Host,
    int Port,
    string SignInUrl,
    string? CombatSyncDirectory,
    string CombatRole,
    string? PreviewDirectory,
    bool ArtCapture,
    bool CharacterVerify)
{
    public const string DefaultHost = "127.0.0.1";
    public const int DefaultPort = 24600;

    /// <summary>
    /// QUAVENIA_HOST and QUAVENIA_PORT name the server (loopback and <see cref="DefaultPort"/> when unset);
    /// QUAVENIA_SIGNIN_URL the sign-in service (the server's host and port over HTTP when unset);
    /// QUAVENIA_COMBAT_SYNC_DIR starts the two-client combat smoke run as QUAVENIA_COMBAT_ROLE ("a", "b" or "b2");
    /// --encounter-preview=DIR takes the encounter preview shots into DIR; --art-capture and --character-verify
    /// start the art test scene and the character studio.
    /// </summary>
    public static ClientSettings Parse(IReadOnlyList<string> args, Func<string, string?> environment)
    {
        string? Setting(string name) => string.IsNullOrWhiteSpace(environment(name)) ? null : environment(name)!.Trim();
        var host = Setting("QUAVENIA_HOST") ?? DefaultHost;
        var port = Setting("QUAVENIA_PORT") is { } text ? int.Parse(text) : DefaultPort;
        var preview = args.LastOrDefault(a => a.StartsWith("--encounter-preview=", StringComparison.Ordinal));
        return new ClientSettings(host, port, Setting("QUAVENIA_SIGNIN_URL") ?? $"http://{host}:{port}",
            Setting("QUAVENIA_COMBAT_SYNC_DIR"), Setting("QUAVENIA_COMBAT_ROLE") ?? "a",
            preview is null ? null : preview["--encounter-preview=".Length..],
            args.Contains("--art-capture"), args.Contains("--character-verify"));
    }
}
