namespace Quavenia.Domain;

/// <summary>Versioned party policy. V-one values are the durable defaults.</summary>
public sealed record PartyPolicy(
    int Version,
    int MaximumMembers,
    TimeSpan InvitationLifetime,
    TimeSpan DisconnectGrace)
{
    /// <summary>Hard ceiling. The squad is at most five adventurers.</summary>
    public const int HardMaximumMembers = 5;

    /// <summary>The initial policy: five members, ten-minute invitations, five-minute signal loss.</summary>
    public static PartyPolicy Default { get; } = new(1, HardMaximumMembers, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(5));
}
