using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Domain;

/// <summary>One required item, by identity (definition, content version, maximum stack), with the quantity required.</summary>
public sealed record ProjectLineRequest(string DefinitionId, int ContentVersion, int MaximumStack, int Required);

/// <summary>A stack of items held in guild storage.</summary>
public sealed record GuildStorageStack(
    string DefinitionId,
    int ContentVersion,
    int Quantity,
    int MaximumStack);

/// <summary>One row of a guild project with what is required and what has been met.</summary>
public sealed record ProjectLine(
    string DefinitionId,
    int ContentVersion,
    int MaximumStack,
    int Required,
    int Contributed,
    int Released)
{
    /// <summary>
    /// Released is not subtracted, and nothing clamps the result, so Contributed above Required
    /// gives a negative value. Required 10 and Contributed 4 gives 6.
    /// </summary>
    public int Remaining => Required - Contributed;
}

/// <summary>
/// A communal guild project with the gold and material it requires, what has been contributed
/// and released so far, and its material lines.
/// </summary>
public sealed record GuildProject(
    Guid ProjectId,
    Guid GuildId,
    string Kind,
    string Status,
    Guid CreatedByCharacterId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ClosedAt,
    long Revision,
    long GoldRequired,
    long GoldContributed,
    long GoldReleased,
    IReadOnlyList<ProjectLine> Lines)
{
    /// <summary>
    /// Equality is exact, so any excess also counts as unfunded. Released plays no part. With no
    /// lines, All is true and gold alone decides.
    /// </summary>
    public bool IsFunded =>
        GoldContributed == GoldRequired && Lines.All(l => l.Contributed == l.Required);
}
