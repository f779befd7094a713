/*
 * Reports a sign-in attempt as an AuthCode plus a message for the user, with factories that build
 * each failure without token, account id or expiry.
 */
namespace Quavenia.Domain;

public enum AuthCode : byte { Ok, Refused, Banned, RateLimited, Unavailable }
public sealed record SignInResult(AuthCode Code, string? Token, string? AccountId, DateTimeOffset? ExpiresAt, string Message, bool NewAccount = false)
{
    /// <summary>
    /// Only AuthCode.Ok counts as success, and NewAccount stays false unless the caller sets it.
    /// </summary>
    public bool Ok => Code == AuthCode.Ok;
    public static SignInResult Refuse() => new(AuthCode.Refused, null, null, null, "Sign-in was not accepted. Check your details and try again.");
    public static SignInResult Down() => new(AuthCode.Unavailable, null, null, null, "Sign-in is unavailable right now. Nothing was changed; try again in a minute.");
    /// <summary>
    /// Unlike the other failures, a banned account is sent to support instead of being told to
    /// retry.
    /// </summary>
    public static SignInResult Suspended() => new(AuthCode.Banned, null, null, null, "This account cannot sign in. Write to support@studio.example if you think this is a mistake.");
    public static SignInResult Limited() => new(AuthCode.RateLimited, null, null, null, "Too many attempts. Wait a minute and try again.");
}
