using Quavenia.Domain;
using Quavenia.Simulation;
using Quavenia.World;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// What a sign-in callback carried back to the client: its kind and, where present, the code.
/// </summary>
public sealed record CallbackResult(CallbackKind Kind, string? Code = null);

/// <summary>
/// What a completed platform sign-in produced. Exactly one of <see cref="Token"/>,
/// <see cref="Failure"/> and <see cref="Cancelled"/> is meaningful: a token means the sign-in
/// succeeded; a failure names why the sign-in was refused; and
/// <see cref="Cancelled"/> means the player closed the sheet or the platform dismissed it — the one
/// outcome that is not a sign-in failure at all.
/// </summary>
public sealed record SignInOutcome(
    string? Token,
    string? Failure,
    bool NewAccount = false,
    bool Cancelled = false)
{
    /// <summary>True when a token was obtained.</summary>
    public bool Ok => Token != null;
}
