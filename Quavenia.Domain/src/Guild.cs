using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Domain;

/// <summary>
/// Read-model of a guild: its identity, realm, name, revision, policy
/// version, creation time and current members.
/// </summary>
public sealed record GuildSnapshot(
    Guid GuildId,
    string RealmId,
    string Name,
    long Revision,
    int PolicyVersion,
    DateTimeOffset CreatedAt,
    IReadOnlyList<GuildMember> Members)
{
    /// <summary>
    /// Returns the first member holding the Leader role in list order, or null when no member has
    /// it.
    /// </summary>
    public GuildMember? Leader => Members.FirstOrDefault(m => m.Role == GuildRole.Leader);

    /// <summary>
    /// Null means the character is not in Members; if a character is listed twice, the first
    /// entry's role is used.
    /// </summary>
    public GuildRole? RoleOf(Guid characterId)
        => Members.FirstOrDefault(m => m.CharacterId == characterId)?.Role;
}

public sealed record GuildResult(
    Guid OperationId,
    bool Accepted,
    string? RejectionCode,
    GuildSnapshot? Guild,
    bool IsReplay = false)
{
    /// <summary>
    /// IsReplay stays false here.
    /// </summary>
    public static GuildResult Accept(Guid operationId, GuildSnapshot guild)
        => new(operationId, true, null, guild);

    /// <summary>
    /// A rejection carries no snapshot, so Guild is null whenever Accepted is false.
    /// </summary>
    public static GuildResult Reject(Guid operationId, string code)
        => new(operationId, false, code, null);
}

/// <summary>
/// One entry of the guild's audit trail: who did what, to whom, when, and
/// under which OperationId the change entered the system.
/// </summary>
public sealed record GuildAuditEntry(
    long AuditId,
    Guid GuildId,
    DateTimeOffset OccurredAt,
    string Action,
    Guid? ActorCharacterId,
    Guid? TargetCharacterId,
    GuildRole? FromRole,
    GuildRole? ToRole,
    Guid OperationId,
    string? Detail = null);
