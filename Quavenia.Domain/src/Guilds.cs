/*
 * Guild limits live in an immutable policy record with one shared default, and a member record
 * holds role and activity times.
 */
namespace Quavenia.Domain;

/// <summary>
/// Versioned guild rules.
/// </summary>
public sealed record GuildPolicy(
    int Version,
    int MaximumMembers,
    int MinimumNameLength,
    int MaximumNameLength,
    TimeSpan InvitationLifetime,
    TimeSpan LeaderInactivity)
{
    /// <summary>
    /// Version 1 allows 50 members, names of 3 to 32 characters, 7-day invitations and 14 days of
    /// leader inactivity.
    /// </summary>
    public static GuildPolicy Default { get; } = new(
        Version: 1,
        MaximumMembers: 50,
        MinimumNameLength: 3,
        MaximumNameLength: 32,
        InvitationLifetime: TimeSpan.FromDays(7),
        LeaderInactivity: TimeSpan.FromDays(14));
}

public sealed record GuildMember(
    Guid CharacterId,
    GuildRole Role,
    DateTimeOffset JoinedAt,
    DateTimeOffset LastActiveAt);
