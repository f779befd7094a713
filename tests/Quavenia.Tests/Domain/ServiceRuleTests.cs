/*
 * Exercises service rules: session ids, tokens and sign-in providers, auth rate limiting,
 * heartbeat leases, connection admission, metrics summaries, region coordination and registry
 * parsing, item binding and the music mixer. Each check builds its own instances, and T0 is the
 * fixed instant that rate-limit and binding times are offsets from.
 */
using Quavenia.Domain;
using static Quavenia.Tests.Domain.CatalogTests;

namespace Quavenia.Tests.Domain;

public class ServiceRuleTests
{
    static readonly DateTimeOffset T0 = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void D16_SessionIdsTokensAndProviders()
    {
        var session = new SessionId(Guid.NewGuid());
        // A session id round-trips through its text form, while null, empty, garbage, an all-zero
        // id and the dashed form all fail to parse.
        Assert.True(SessionId.TryParse(session.ToString(), out var parsed) && parsed == session);
        Assert.All(new[] { null, "", "not-a-session", Guid.Empty.ToString("N"), Guid.NewGuid().ToString("D") }, text => Assert.False(SessionId.TryParse(text, out _)));

        var token = SessionTokens.NewToken();
        // Dropping one character fails even with padding appended, and the token hash is 64
        // lowercase hex characters.
        Assert.True(SessionTokens.LooksLikeToken(token) && !SessionTokens.LooksLikeToken(token[1..]) && !SessionTokens.LooksLikeToken(token[1..] + "="));
        Assert.Matches("^[0-9a-f]{64}$", SessionTokens.Hash(token));
        // SubjectHash repeats for equal inputs and changes when the first argument changes.
        Assert.Equal(SessionTokens.SubjectHash("pepper", "test", "alice"), SessionTokens.SubjectHash("pepper", "test", "alice"));
        Assert.NotEqual(SessionTokens.SubjectHash("pepper", "test", "alice"), SessionTokens.SubjectHash("salt", "test", "alice"));
        var resume = ResumeToken.Generate();
        // A resume token hashes to 32 characters, and one extra character makes Hash throw
        // ArgumentException.
        Assert.Equal(32, ResumeToken.Hash(resume).Length);
        Assert.Throws<ArgumentException>(() => ResumeToken.Hash(resume + "x"));

        Assert.Equal(ProviderResult.Verified("alice"), new DevelopmentTestProvider().Verify("test:alice"));
        Assert.Equal(ProviderOutcome.Rejected, new DevelopmentTestProvider().Verify("test:").Outcome);
        Assert.Equal(ProviderOutcome.Unavailable, new UnconfiguredProvider().Verify("test:alice").Outcome);
        // A suspended sign-in carries Banned and is not Ok.
        Assert.Equal((AuthCode.Banned, false), (SignInResult.Suspended().Code, SignInResult.Suspended().Ok));
    }

    [Fact]
    public void D16_RateLimitsLeasesAndAdmission()
    {
        // Three failures within one minute limit the key at 59 seconds; at exactly 60 seconds the
        // limit lifts and the key is no longer tracked.
        var limiter = new AuthRateLimiter(3, TimeSpan.FromMinutes(1));
        for (var i = 0; i < 3; i++) limiter.RecordFailure("k", T0);
        Assert.True(limiter.IsLimited("k", T0.AddSeconds(59)));
        Assert.Equal((false, 0), (limiter.IsLimited("k", T0.AddMinutes(1)), limiter.TrackedKeys));

        var lease = new TransientSessionLease(7, new SessionId(Guid.NewGuid()), "corr", 100);
        // A heartbeat is refused when its first argument does not rise or its time falls below the
        // last accepted one. The accepted (2, 300) leaves 300 as the last time, so a 500 timeout
        // expires at exactly 800.
        Assert.Equal([true, false, false, true], new[] { lease.TryRecordHeartbeat(1, 200), lease.TryRecordHeartbeat(1, 300), lease.TryRecordHeartbeat(2, 150), lease.TryRecordHeartbeat(2, 300) });
        Assert.Equal((false, true, false), (lease.IsExpired(799, 500), lease.IsExpired(800, 500), lease.IsExpired(100, 500)));
        // The constructor throws for a first argument of 0, a blank correlation id or a null
        // session.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TransientSessionLease(0, new SessionId(Guid.NewGuid()), "corr", 0));
        Assert.Throws<ArgumentException>(() => new TransientSessionLease(1, new SessionId(Guid.NewGuid()), " ", 0));
        Assert.Throws<ArgumentNullException>(() => new TransientSessionLease(1, null!, "corr", 0));

        var admission = new ConnectionAdmission(2, 1000);
        // Limit 2 per key: ids 1 and 2 fill "a", so 3 is refused. Repeating id 1 on "a" succeeds,
        // but moving it to "b" is refused.
        Assert.Equal([true, true, false, true, false, true], new[]
        {
            admission.TryAdmit(1, "a", 0), admission.TryAdmit(2, "a", 500), admission.TryAdmit(3, "a", 0),
            admission.TryAdmit(1, "a", 900), admission.TryAdmit(1, "b", 900), admission.TryAdmit(4, " ", 0),
        });
        // The repeat admit did not restart id 1's clock, so at 1000 ids 1 and 4, both from time 0,
        // are expired, while 2 from 500 is not and 9 was never admitted.
        Assert.Equal([1L, 4L], admission.Expired([1, 2, 4, 9], 1000));
        admission.Release(1);
        // Releasing id 1 frees the slot for id 3, and the blank key of id 4 is counted under
        // unknown.
        Assert.True(admission.TryAdmit(3, "a", 1000));
        Assert.Equal(1, admission.Count("unknown"));
    }

    [Fact]
    public void D18_MetricsSummariseHistogramsCountersAndGauges()
    {
        var metrics = new MetricsRecorder(MetricCatalog.Server);
        // NaN is dropped, so the histogram holds exactly 1–100 with percentiles 50, 95 and 99, and
        // each label keeps its own 50-sample histogram.
        for (var i = 1; i <= 100; i++) metrics.Observe("server.tick_ms", i, i % 2 == 0 ? "even" : "odd");
        metrics.Observe("server.tick_ms", double.NaN);
        for (var i = 0; i < 40; i++) metrics.Increment("server.commands", $"kind{i}.accepted");
        metrics.Increment("server.commands", "Bad Label");
        metrics.Increment("server.commands");
        metrics.Set("server.sessions", 3);
        metrics.Set("server.sessions", 5);
        var summary = metrics.Summarize().ToDictionary(s => s.Name);
        var tick = summary["server.tick_ms"];
        Assert.Equal((100L, 1d, 50.5, 50d, 95d, 99d, 100d), (tick.Histogram!.Count, tick.Histogram.Min, tick.Histogram.Mean, tick.Histogram.P50, tick.Histogram.P95, tick.Histogram.P99, tick.Histogram.Max));
        Assert.Equal(50, tick.HistogramByLabel!["even"].Count);
        var commands = summary["server.commands"];
        // 42 increments in all; labels past MaximumLabels collapse so that nine land in
        // OtherLabel.
        Assert.Equal((42L, MetricsRecorder.MaximumLabels + 1, 9L), (commands.Total, commands.ByLabel!.Count, commands.ByLabel[MetricsRecorder.OtherLabel]));
        // The gauge keeps its last value, 5, and the mean of all sets, 4.
        Assert.Equal((5d, 4d), (summary["server.sessions"].Gauge!.Last, summary["server.sessions"].Gauge!.Mean));
        // A metric never touched reports no_samples, using the wrong kind or an unknown name
        // throws, and a disabled recorder reports disabled for every metric.
        Assert.Equal("no_samples", summary["server.chunk_loads"].Status);
        Assert.Throws<ArgumentException>(() => metrics.Observe("server.sessions", 1));
        Assert.Throws<ArgumentException>(() => metrics.Increment("server.unknown"));
        Assert.All(MetricsRecorder.Disabled(MetricCatalog.Client).Summarize(), s => Assert.Equal("disabled", s.Status));
    }

    [Theory]
    [InlineData(false, true, "p1", null, false, 4L, false, "region_unknown", 4L)]
    [InlineData(true, false, "p1", "p1", true, 4L, false, "process_not_registered", 4L)]
    [InlineData(true, true, "p1", "p1", true, 4L, true, null, 4L)]
    [InlineData(true, true, "p1", "p2", true, 4L, false, "region_owned", 4L)]
    [InlineData(true, true, "p1", "p2", false, 4L, true, null, 5L)]
    [InlineData(true, true, "p1", null, false, 0L, true, null, 1L)]
    public void D19_CoordinatorHandsRegionsToLiveProcesses(bool configured, bool live, string requester, string? owner, bool ownerLive,
        long epoch, bool ok, string? error, long expectedEpoch)
    {
        var instance = Guid.Parse("11111111-1111-1111-1111-111111111111");
        // An unconfigured region or unregistered requester is refused; a live other owner keeps
        // the region, while a dead owner or no owner hands it over and raises the epoch by one.
        Assert.Equal((ok, error, expectedEpoch), CoordinatorRules.Decide(configured, live, requester, instance, owner, owner is null ? null : instance, ownerLive, epoch));
    }

    [Fact]
    public void D19_CoordinatorRequestsAndRegistryValidate()
    {
        var id = Guid.NewGuid();
        // Names, realms and regions must be lowercase without spaces, and the instance id must not
        // be empty.
        Assert.Null(CoordinatorRules.Validate(new CoordinatorAssignRequest("region_host", id, "eu.main-1", "dev_region_2")));
        Assert.Equal("process_name_invalid", CoordinatorRules.Validate(new CoordinatorProcessRequest("Region Host", id, "eu")));
        Assert.Equal("instance_invalid", CoordinatorRules.Validate(new CoordinatorProcessRequest("region_host", Guid.Empty, "eu")));
        Assert.Equal("realm_invalid", CoordinatorRules.Validate(new CoordinatorProcessRequest("region_host", id, "eu main")));
        Assert.Equal("region_invalid", CoordinatorRules.Validate(new CoordinatorAssignRequest("region_host", id, "eu", "Dev")));

        // The registry needs version 1, a non-empty list of unique lowercase regions and a longer
        // owner timeout; "null" is rejected too.
        var registry = RegionRegistryConfig.Parse("{\"version\":1,\"regions\":[\"first_landing\",\"dev_region_2\"],\"ownerTimeoutSeconds\":10}");
        Assert.Equal(2, registry.Regions.Count);
        Assert.All(new[]
        {
            "{\"version\":2,\"regions\":[\"a\"],\"ownerTimeoutSeconds\":10}", "{\"version\":1,\"regions\":[],\"ownerTimeoutSeconds\":10}",
            "{\"version\":1,\"regions\":[\"a\",\"a\"],\"ownerTimeoutSeconds\":10}", "{\"version\":1,\"regions\":[\"A\"],\"ownerTimeoutSeconds\":10}",
            "{\"version\":1,\"regions\":[\"a\"],\"ownerTimeoutSeconds\":1}", "null",
        }, json => Assert.Throws<ArgumentException>(() => RegionRegistryConfig.Parse(json)));
        // Transfer step names are case-sensitive.
        Assert.True(TransferSteps.IsValid("freeze") && !TransferSteps.IsValid("Freeze"));
    }

    [Theory]
    [InlineData(BindPolicy.None, null, BindState.Free, null)]
    [InlineData(BindPolicy.Trophy, 0, BindState.Bound, 0)]
    [InlineData(BindPolicy.Unique, 0, BindState.TradeWindow, 60)]
    [InlineData(BindPolicy.Unique, -60, BindState.Bound, 0)]
    public void D20_ItemBindingByPolicyAndPickup(BindPolicy policy, int? pickedMinutesAgo, BindState state, int? tradeableMinutesFromNow)
    {
        // A pickup of -60 minutes lies an hour before T0, so a Unique item's one-hour trade window
        // has closed and it is Bound.
        DateTimeOffset? picked = pickedMinutesAgo is { } m ? T0.AddMinutes(m) : null;
        var info = ItemBinding.Describe(Guid.NewGuid(), policy, picked, T0);
        Assert.Equal((state, tradeableMinutesFromNow is { } t ? T0.AddMinutes(t) : (DateTimeOffset?)null), (info.State, info.TradeableUntil));
        // Only Bound items refuse trade, and each policy's name parses back to itself.
        Assert.Equal(state != BindState.Bound, ItemBinding.CanTrade(info.State));
        Assert.Equal(policy, ItemBinding.ParsePolicy(ItemBinding.PolicyName(policy)));
    }

    [Fact]
    public void D20_BindingRefusesMissingPickupAndUnknownPolicies()
    {
        // A Unique item without a pickup time throws, and every rarity's bind policy name parses.
        Assert.Throws<ArgumentException>(() => ItemBinding.StateAt(BindPolicy.Unique, null, T0));
        Assert.Throws<ArgumentOutOfRangeException>(() => ItemBinding.ParsePolicy("soulbound"));
        Assert.All(Items.Rarities, r => ItemBinding.ParsePolicy(r.BindPolicy));
    }

    [Fact]
    public void D21_MusicMixerTargetsTheMomentAndFadesTowardIt()
    {
        // Plain exploring is 1000 on the first channel; at exactly CombatProximityPixels the
        // combat mix applies, and one pixel further it does not.
        Assert.Equal(new MusicMix(1000, 0, 0), MusicMixer.Target(new MusicInputs(false, false, false)));
        Assert.Equal(new MusicMix(200, 0, 0), MusicMixer.Target(new MusicInputs(true, true, true, 10)));
        Assert.Equal(new MusicMix(0, 300, 1000), MusicMixer.Target(new MusicInputs(false, true, false)));
        Assert.Equal(new MusicMix(300, 1000, 0), MusicMixer.Target(new MusicInputs(false, false, false, MusicMixer.CombatProximityPixels)));
        Assert.Equal(new MusicMix(1000, 0, 0), MusicMixer.Target(new MusicInputs(false, false, false, MusicMixer.CombatProximityPixels + 1)));

        var mixer = new MusicMixer();
        var boss = new MusicInputs(false, true, false);
        // A NaN step leaves the starting mix unchanged, and steps of 5 and then 1 move it to the
        // values shown.
        Assert.Equal(new MusicMix(1000, 0, 0), mixer.Update(boss, double.NaN));
        Assert.Equal(new MusicMix(650, 300, 700), mixer.Update(boss, 5));
        Assert.Equal(new MusicMix(300, 300, 1000), mixer.Update(boss, 1));
    }
}
