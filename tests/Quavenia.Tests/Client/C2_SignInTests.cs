/*
 * Drives the browser sign-in flow against SignInServiceStandIn, with a callback playing the
 * browser by following the authorize address. It checks a first and a returning sign-in, a refusal
 * for a suspended account, a denial in the browser, a cancel and a timeout. It also checks that
 * only the flow's own loopback redirect and state are accepted. Last, it checks which of start and
 * cancel the sign-in screen offers in each phase.
 */
using Quavenia.Client;
using Quavenia.Domain;
using Quavenia.Stubs;

namespace Quavenia.Tests.Client;

public sealed class C2_SignInTests
{
    /// <summary>
    /// One HttpClient serves both the flow and the simulated browser requests.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>Runs the flow against the stand-in; the opener plays the browser, which <paramref name="browse"/> drives
    /// with the authorize address (null: the browser never comes back).</summary>
    private static async Task<SignInOutcome> SignIn(SignInServiceStandIn service, Func<string, string?> browse,
        CancellationToken cancel = default, int timeoutSeconds = 10)
    {
        Task? browser = null;
        var outcome = await DiscordSignInFlow.SignInAsync(Http, service.BaseUrl + "/", url =>
        {
            // The browser request is started but not awaited, so the flow can be listening for the
            // callback when it arrives; the opener reports success either way.
            if (browse(url) is { } back) browser = Http.GetStringAsync(back);
            return true;
        }, TimeSpan.FromSeconds(timeoutSeconds), (_, _) => { }, cancel);
        // Awaiting the browser request afterwards surfaces any failure in it and keeps it from
        // outliving the call.
        if (browser is not null) await browser;
        return outcome;
    }

    [Fact]
    public async Task C2_DiscordSignIn_TradesTheBrowserCodeForAToken_AndKnowsAReturningAccount()
    {
        using var service = new SignInServiceStandIn();
        var first = await SignIn(service, url => service.Authorize(url, "player-1"));
        var again = await SignIn(service, url => service.Authorize(url, "player-1"));

        Assert.True(first.Ok && SessionTokens.LooksLikeToken(first.Token) && first.NewAccount);
        // A second sign-in for the same player is known as returning and receives a different
        // token.
        Assert.True(again.Ok && !again.NewAccount && again.Token != first.Token);
    }

    [Fact]
    public async Task C2_DiscordSignIn_RefusalsAndCancelsAreNamed()
    {
        using var service = new SignInServiceStandIn();
        service.Suspended.Add("banned");
        var refused = await SignIn(service, url => service.Authorize(url, "banned"));
        // Deny stands in for the browse function, so the browser returns a refusal instead of a
        // code.
        var denied = await SignIn(service, service.Deny);
        using var cancel = new CancellationTokenSource();
        // No browser answers here, so only the cancel firing 200 ms later can end the wait, and it
        // is reported as Cancelled.
        var cancelled = await SignIn(service, _ => { cancel.CancelAfter(200); return null; }, cancel.Token);
        // Nothing answers here either, so the one-second limit ends the wait; this counts as a
        // failure, not a cancel.
        var timedOut = await SignIn(service, _ => null, timeoutSeconds: 1);

        Assert.Contains("suspended", refused.Failure);
        Assert.Equal("Discord sign-in was cancelled in the browser.", denied.Failure);
        Assert.True(cancelled is { Ok: false, Cancelled: true });
        Assert.True(timedOut is { Ok: false, Cancelled: false } && timedOut.Failure!.Contains("timed out"));
    }

    [Fact]
    public void C2_DiscordSignIn_TrustsOnlyItsOwnLoopbackAndState()
    {
        // Redirects pointing at a remote host, or at localhost on port 80, are refused.
        Assert.False(DiscordSignInFlow.TryReadLoopbackRedirect("http://example.com:5000/callback", out _));
        Assert.False(DiscordSignInFlow.TryReadLoopbackRedirect("http://localhost:80/callback", out _));
        // A request whose state differs from the expected one is Invalid, while a request for
        // another path is not a callback at all.
        Assert.Equal(CallbackKind.Invalid, DiscordSignInFlow.ParseCallback("GET /callback?state=other&code=abcdefgh HTTP/1.1", "mine").Kind);
        Assert.Equal(CallbackKind.NotCallback, DiscordSignInFlow.ParseCallback("GET /favicon.ico HTTP/1.1", "mine").Kind);
    }

    [Theory]
    [InlineData(SignInPhase.Idle, true, false)]
    [InlineData(SignInPhase.WaitingForBrowser, false, true)]
    [InlineData(SignInPhase.Finishing, false, false)]
    [InlineData(SignInPhase.Failed, true, false)]
    [InlineData(SignInPhase.WelcomeBack, false, false)]
    public void C2_SignInScreenModel_OffersStartOnlyWhenNothingIsInFlight(SignInPhase phase, bool canStart, bool canCancel)
    {
        // When the phase is Failed, the newline and tab in the detail collapse to a single space.
        var view = SignInScreenModel.Describe(phase, "line one\n\tline two");
        Assert.Equal((canStart, canCancel), (view.CanStart, view.CanCancel));
        if (phase == SignInPhase.Failed) Assert.Equal("line one line two", view.Detail);
    }
}
