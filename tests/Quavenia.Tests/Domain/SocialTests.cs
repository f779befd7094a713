/*
 * Exercises the social rules of the domain layer: party invites, heir choice and encounter entry;
 * trade offer hashing and validation; guild role changes, names, succession, storage rights and
 * project bills; and chat cleaning, rate limiting and routing. Refusals are checked by the short
 * string codes the rule methods return, with null meaning the action is allowed. Each test builds
 * its own snapshots from the fixed clock T0, so time-based rules such as guild succession have
 * exact thresholds to probe.
 */
using Quavenia.Domain;

namespace Quavenia.Tests.Domain;

public class SocialTests
{
    /// <summary>
    /// Fixed reference time; the timestamps in these tests are offsets from it, so results never
    /// depend on the real clock.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Wraps the given members in a party snapshot with a fresh id and otherwise fixed fields, so
    /// only membership varies between cases.
    /// </summary>
    static PartySnapshot Party(params PartyMember[] members) => new(Guid.NewGuid(), "drowned_reach", 1, 1, T0, members);

    [Fact]
    public void D10_PartyInvitesHeirsAndEncounterEntry()
    {
        // The two non-leaders differ in their timestamp (one or two minutes after T0) and in the
        // fourth flag, which is what SelectHeir's requireConnected switch tells apart.
        PartyMember leader = new(Guid.NewGuid(), true, T0, true, T0), away = new(Guid.NewGuid(), false, T0.AddMinutes(1), false, T0),
            later = new(Guid.NewGuid(), false, T0.AddMinutes(2), true, T0);
        var party = Party(leader, away, later);
        // An allowed invite returns true and leaves the reason null; each refusal below sets the
        // out reason instead.
        Assert.True(PartyRules.CanInvite(party, leader.CharacterId, PartyPolicy.Default, out var none) && none is null);
        Assert.False(PartyRules.CanInvite(party, away.CharacterId, PartyPolicy.Default, out var notLeader));
        Assert.False(PartyRules.CanInvite(party, Guid.NewGuid(), PartyPolicy.Default, out var stranger));
        // With MaximumMembers set to 3 the three-member party is already at the cap, so even the
        // leader gets party_full.
        Assert.False(PartyRules.CanInvite(party, leader.CharacterId, PartyPolicy.Default with { MaximumMembers = 3 }, out var full));
        Assert.Equal(("leader_only", "not_party_member", "party_full"), (notLeader, stranger, full));
        // Without requireConnected the non-leader with the earlier timestamp, away, is chosen;
        // requiring the flag skips away and falls to later; a party holding only its leader has no
        // heir.
        Assert.Equal(away, PartyRules.SelectHeir(party, requireConnected: false));
        Assert.Equal(later, PartyRules.SelectHeir(party, requireConnected: true));
        Assert.Null(PartyRules.SelectHeir(Party(leader), false));

        // When the second argument differs from the region the broken mine expects, the code is
        // wrong_region; when only the third differs, it is character_not_in_region; when all
        // match, null.
        var mine = EncounterCatalog.Default.Find(EncounterCatalog.BrokenMineId)!;
        Assert.Null(PartyRules.CheckEntryRegion(mine, "dev_region_2", "dev_region_2"));
        Assert.Equal("wrong_region", PartyRules.CheckEntryRegion(mine, "dev_region_1", "dev_region_2"));
        Assert.Equal("character_not_in_region", PartyRules.CheckEntryRegion(mine, "dev_region_2", "first_landing"));
        // Find accepts a null id and returns null rather than throwing.
        Assert.Null(EncounterCatalog.Default.Find(null));
        // Of the two participants only the one in the Inside state counts toward ActiveCount; the
        // one that Left does not, so the count is 1.
        var run = new EncounterRunSnapshot(Guid.NewGuid(), party.PartyId, "drowned_reach", "dev_region_2", mine.EncounterId, 1, mine.Capacity,
            RunStatus.Open, null, T0, null, [new(leader.CharacterId, ParticipantState.Inside, T0, T0), new(away.CharacterId, ParticipantState.Left, T0, T0)]);
        Assert.Equal(1, run.ActiveCount);
    }

    [Fact]
    public void D11_TradeHashIsOrderFreeAndBindsTradeVersionAndParties()
    {
        Guid trade = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), sword = Guid.NewGuid(), ring = Guid.NewGuid();
        // The same stack lines and instance ids are given in one order here and reversed in
        // shuffled, so the hash must not depend on input order.
        var offer = new TradeOffer(50, [new("iron_ingot", 1, 3), new("copper_bar", 1, 2)], [sword, ring]);
        var shuffled = new TradeOffer(50, [new("copper_bar", 1, 2), new("iron_ingot", 1, 3)], [ring, sword]);
        var hash = TradeRules.ComputeHash(trade, 1, a, b, offer, TradeOffer.Empty);
        Assert.Equal(hash, TradeRules.ComputeHash(trade, 1, a, b, shuffled, TradeOffer.Empty));
        // Changing the second argument from 1 to 2, or swapping the two party ids, must change the
        // hash, so it is bound to both and to which side each party is on.
        Assert.NotEqual(hash, TradeRules.ComputeHash(trade, 2, a, b, offer, TradeOffer.Empty));
        Assert.NotEqual(hash, TradeRules.ComputeHash(trade, 1, b, a, offer, TradeOffer.Empty));
        // The canonical text writes gold first, then stack lines sorted by definition id
        // (copper_bar before iron_ingot) as id:version:quantity, then instance ids after i=.
        Assert.StartsWith("g=50;s=copper_bar:1:2,iron_ingot:1:3;i=", TradeRules.Canonical(offer));
        Assert.Null(TradeRules.ValidateOffer(offer));
        // A definition id repeated across lines, or one instance id offered twice, makes the whole
        // offer offer_invalid.
        Assert.Equal("offer_invalid", TradeRules.ValidateOffer(new TradeOffer(0, [new("copper_bar", 1, 1), new("copper_bar", 1, 2)], [])));
        Assert.Equal("offer_invalid", TradeRules.ValidateOffer(new TradeOffer(0, [], [sword, sword])));
        // Zero gold with no stacks and no instances is the empty offer.
        Assert.True(new TradeOffer(0, [], []).IsEmpty);
    }

    /// <summary>
    /// Each row breaks one rule of an otherwise plain one-line offer: negative gold, a quantity of
    /// 0 or 10,000, a space in the definition id, version 0, or Guid.Empty as an instance id.
    /// </summary>
    [Theory]
    [InlineData(-1, "copper_bar", 1, 1, false)]
    [InlineData(0, "copper_bar", 1, 0, false)]
    [InlineData(0, "copper_bar", 1, 10_000, false)]
    [InlineData(0, "copper bar", 1, 1, false)]
    [InlineData(0, "copper_bar", 0, 1, false)]
    [InlineData(0, "copper_bar", 1, 1, true)]
    public void D11_OfferRefusals(long gold, string definition, int version, int quantity, bool emptyInstance)
    {
        var offer = new TradeOffer(gold, [new(definition, version, quantity)], emptyInstance ? [Guid.Empty] : []);
        Assert.Equal("offer_invalid", TradeRules.ValidateOffer(offer));
    }

    /// <summary>
    /// Rows expect that a leader may promote a member to officer or an officer to leader, an
    /// officer may only raise a member to officer, a member may change nothing, and a leader target
    /// can't be demoted; asking for the current role gives role_unchanged, and acting on oneself
    /// gives role_change_self even where the same roles would otherwise be role_change_forbidden.
    /// </summary>
    [Theory]
    [InlineData(GuildRole.Leader, GuildRole.Member, GuildRole.Officer, false, null)]
    [InlineData(GuildRole.Leader, GuildRole.Officer, GuildRole.Leader, false, null)]
    [InlineData(GuildRole.Officer, GuildRole.Member, GuildRole.Officer, false, null)]
    [InlineData(GuildRole.Officer, GuildRole.Officer, GuildRole.Member, false, "role_change_forbidden")]
    [InlineData(GuildRole.Officer, GuildRole.Member, GuildRole.Leader, false, "role_change_forbidden")]
    [InlineData(GuildRole.Member, GuildRole.Member, GuildRole.Officer, false, "role_change_forbidden")]
    [InlineData(GuildRole.Leader, GuildRole.Leader, GuildRole.Member, false, "role_change_forbidden")]
    [InlineData(GuildRole.Leader, GuildRole.Member, GuildRole.Member, false, "role_unchanged")]
    [InlineData(GuildRole.Leader, GuildRole.Leader, GuildRole.Member, true, "role_change_self")]
    public void D12_GuildRoleChanges(GuildRole actor, GuildRole target, GuildRole requested, bool self, string? expected) =>
        Assert.Equal(expected, GuildRules.CheckRoleChange(actor, target, requested, self));

    [Fact]
    public void D12_GuildNamesSuccessionAndStorageRights()
    {
        var policy = GuildPolicy.Default;
        // The name passes despite outer and repeated spaces, and NameKey lowercases it, trims the
        // ends and collapses the inner run to one space, so names differing only in case or
        // spacing share a key.
        Assert.Null(GuildRules.ValidateName("  Iron   Wolves ", policy));
        Assert.Equal("iron wolves", GuildRules.NameKey("  Iron   Wolves "));
        // Under the default policy an empty name, a two-letter name, a leading hyphen and 33
        // characters are all refused.
        Assert.All(new[] { "", "ab", "-Wolves", new string('a', 33) }, n => Assert.Equal("guild_name_invalid", GuildRules.ValidateName(n, policy)));
        Assert.True(GuildRules.CanInvite(GuildRole.Officer) && !GuildRules.CanInvite(GuildRole.Member));

        // All three members share T0 as their fourth argument, while the third gives join order,
        // with early before officer.
        GuildMember leader = new(Guid.NewGuid(), GuildRole.Leader, T0, T0), early = new(Guid.NewGuid(), GuildRole.Member, T0.AddDays(1), T0),
            officer = new(Guid.NewGuid(), GuildRole.Officer, T0.AddDays(2), T0);
        var guild = new GuildSnapshot(Guid.NewGuid(), "hub", "Iron Wolves", 1, 1, T0, [leader, early, officer]);
        // Thirteen days after T0 no successor is picked and fourteen days after one is, so the
        // default threshold falls between them; the officer wins over the earlier member, and with
        // no officer present the member is chosen.
        Assert.Null(GuildRules.SelectSuccessor(guild, T0.AddDays(13), policy));
        Assert.Equal(officer, GuildRules.SelectSuccessor(guild, T0.AddDays(14), policy));
        Assert.Equal(early, GuildRules.SelectSuccessor(guild with { Members = [leader, early] }, T0.AddDays(14), policy));

        // CanWithdraw takes two roles: an officer passes against Officer as the second argument, a
        // member does not; setting storage policy is closed to officers.
        Assert.True(GuildStorageRules.CanWithdraw(GuildRole.Officer, GuildRole.Officer) && !GuildStorageRules.CanWithdraw(GuildRole.Member, GuildRole.Officer));
        Assert.True(GuildStorageRules.CanManageProjects(GuildRole.Officer) && !GuildStorageRules.CanManageProjects(GuildRole.Member));
        Assert.False(GuildStorageRules.CanSetPolicy(GuildRole.Officer));
        // The project with its single line counts as funded, but with GoldContributed set to 120
        // the expected IsFunded is false.
        var project = new GuildProject(Guid.NewGuid(), guild.GuildId, "hall", ProjectStatus.Open, leader.CharacterId, T0, null, 1, 100, 100, 0,
            [new("iron_ingot", 1, 99, 10, 10, 0)]);
        Assert.True(project.IsFunded);
        Assert.False((project with { GoldContributed = 120 }).IsFunded);
    }

    /// <summary>
    /// Rows expect an upper-case kind to be refused, no gold and no lines as project_bill_empty,
    /// negative gold as project_bill_invalid, one line accepted, two lines for the same item as a
    /// duplicate, and nine lines as project_bill_invalid.
    /// </summary>
    [Theory]
    [InlineData("Hall", 100L, 0, "project_kind_invalid")]
    [InlineData("hall", 0L, 0, "project_bill_empty")]
    [InlineData("hall", -1L, 0, "project_bill_invalid")]
    [InlineData("hall", 0L, 1, null)]
    [InlineData("hall", 0L, 2, "project_bill_duplicate_line")]
    [InlineData("hall", 0L, 9, "project_bill_invalid")]
    public void D12_ProjectBills(string kind, long gold, int lines, string? expected)
    {
        // Two-line bills reuse iron_ingot so that the duplicate check fires; every other size gets
        // distinct ids item0, item1 and so on.
        var bill = Enumerable.Range(0, lines).Select(i => new ProjectLineRequest(lines == 2 ? "iron_ingot" : $"item{i}", 1, 99, 5)).ToArray();
        Assert.Equal(expected, GuildStorageRules.ValidateProject(kind, bill, gold));
    }

    [Fact]
    public void D17_ChatCleansRateLimitsAndRoutes()
    {
        // Clean trims, drops the zero-width space and the right-to-left override, and folds the
        // tab and space into one space; text over MaximumLength or blank after cleaning gives
        // null.
        Assert.Equal("hi there", ChatRules.Clean("  hi\u200B\t there \u202E"));
        Assert.Null(ChatRules.Clean(new string('a', ChatRules.MaximumLength + 1)));
        Assert.Null(ChatRules.Clean(" \n "));
        var id = Guid.Parse("abcdef12-0000-0000-0000-000000000000");
        // A plain name gets the Player prefix, while a name with a double space falls back to the
        // first six characters of the id.
        Assert.Equal(("Player bob", "Player abcdef"), (ChatRules.DisplayName("bob", id), ChatRules.DisplayName("bob  smith", id)));

        // With capacity 2 and a 1000 ms refill, two takes at 0 empty the bucket, at 500 not enough
        // has come back so the take fails, and at 1000 a token is available again.
        var limiter = new ChatRateLimiter(capacity: 2, refillMilliseconds: 1000);
        var who = Guid.NewGuid();
        Assert.Equal([true, true, false, true], new[] { limiter.TryTake(who, 0), limiter.TryTake(who, 0), limiter.TryTake(who, 500), limiter.TryTake(who, 1000) });

        Guid me = Guid.NewGuid(), friend = Guid.NewGuid(), blocker = Guid.NewGuid();
        // Recipients drops the sender, Guid.Empty, repeats, and anyone the predicate reports as
        // blocking, which leaves friend exactly once.
        Assert.Equal([friend], ChatRouting.Recipients(me, [me, friend, Guid.Empty, friend, blocker], (_, other) => other == blocker));
        // A known emote gives a sentence with the verb in third person, and an unknown one gives
        // an empty string.
        Assert.Equal(("Bob waves.", ""), (ChatRouting.EmoteLine("Bob", "wave"), ChatRouting.EmoteLine("Bob", "moonwalk")));
    }
}
