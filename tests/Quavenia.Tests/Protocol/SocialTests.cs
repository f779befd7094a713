/*
 * Sends chat, social, region-handoff and reward-claim messages through the wire codec and checks
 * their fields survive. It then checks that each constructor refuses fields outside its rules. A
 * theory maps bind address, private-testing, public-launch and sign-in settings to the address
 * PrivateServerBinding.Resolve returns or refuses.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class SocialTests
{
    [Fact]
    public void P12_ChatSocialHandoffAndRewardMessagesCrossTheWire()
    {
        var whisper = Wire.Trip(new ChatSendRequest(Wire.V, "whisper", "meet at the forge", null, "Bob"));
        // ChatRules.Clean turns "  meet at\tthe forge " into the whisper's text: the outer spaces
        // are trimmed and the tab becomes a space. The null-forgiving operator shows Clean can
        // return null.
        var line = Wire.Trip(new ChatLineMessage(Wire.V, whisper.Channel, "Ada", whisper.Target, ChatRules.Clean("  meet at\tthe forge ")!, false));
        Assert.Equal(("whisper", "Bob", whisper.Text), (line.Channel, line.To, line.Text));
        Assert.Equal("friend", Wire.Trip(new SocialStateMessage(Wire.V, [new("Bob", "friend", true)], ["Eve"], "friend_added")).Friends[0].State);

        var token = ResumeToken.Generate();
        var handoff = Wire.Trip(new RegionHandoffMessage(Wire.V, Guid.NewGuid(), "dev_region_2", "127.0.0.1:7001", token, 2));
        Assert.Equal(("127.0.0.1:7001", token), (handoff.Endpoint, handoff.Token));

        var reward = Wire.Trip(new RewardClaimResultMessage(Wire.V, Guid.NewGuid(), true, null, [new("relic_roll", "granted", null), new("gold", "held", "lockout")]));
        Assert.Equal(new ClaimLineMessage("gold", "held", "lockout"), reward.Lines[1]);
    }

    [Fact]
    public void P12_MessagesOutsideTheirRulesAreRefused()
    {
        // A say line with a whisper target is refused. The next line refuses a say carrying a
        // value in its fourth argument.
        Assert.Throws<ArgumentException>(() => new ChatSendRequest(Wire.V, "say", "hi", null, "Bob"));
        Assert.Throws<ArgumentException>(() => new ChatSendRequest(Wire.V, "say", "hi", "wave", null));
        // Line text with a leading space is refused, so text must already be cleaned before it is
        // built.
        Assert.Throws<ArgumentException>(() => new ChatLineMessage(Wire.V, "say", "Ada", null, " hi", false));
        Assert.Throws<ArgumentException>(() => new SocialCommandRequest(Wire.V, "poke", "Bob"));
        // A handoff to a 10.x endpoint is refused, while the loopback endpoint above is accepted.
        Assert.Throws<ArgumentException>(() => new RegionHandoffMessage(Wire.V, Guid.NewGuid(), "dev_region_2", "10.0.0.5:7001", ResumeToken.Generate()));
        Assert.Throws<ArgumentException>(() => new PassageRequestMessage(Wire.V, "first_landing", Guid.Empty));
        // A refused claim may not carry lines, and line status is case-sensitive: "Held" fails
        // where "held" passes.
        Assert.Throws<ArgumentException>(() => new RewardClaimResultMessage(Wire.V, Guid.NewGuid(), false, "locked_out", [new("gold", "held", null)]));
        Assert.Throws<ArgumentException>(() => new RewardClaimResultMessage(Wire.V, Guid.NewGuid(), true, null, [new("gold", "Held", null)]));
        // Reward claim requests are refused at minor 20.
        Assert.Throws<ArgumentException>(() => new RewardClaimRequest(new ProtocolVersion(1, 20), Guid.NewGuid()));
    }

    [Theory]
    [InlineData(null, false, false, false, "127.0.0.1")]
    [InlineData("127.0.0.2", false, false, false, "127.0.0.2")]
    [InlineData("192.168.1.20", true, false, false, "192.168.1.20")]
    [InlineData("172.32.0.1", true, false, false, null)]
    [InlineData("192.168.1.20", false, false, false, null)]
    [InlineData("0.0.0.0", false, true, true, "0.0.0.0")]
    [InlineData("0.0.0.0", false, true, false, null)]
    [InlineData("::1", true, false, false, null)]
    public void P12_PrivateServerBindingStaysOffPublicAddressesUnlessSignInIsRequired(string? address, bool privateTesting, bool publicLaunch, bool signIn, string? bound)
    {
        string Resolve() => PrivateServerBinding.Resolve(address, privateTesting, publicLaunch, signIn);
        if (bound is null) Assert.Throws<ArgumentException>(Resolve);
        else Assert.Equal(bound, Resolve());
    }
}
