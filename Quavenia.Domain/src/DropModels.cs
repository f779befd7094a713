/*
 * Immutable records for a drop roll request, its outcome, and each personal drop, compared by
 * value and copyable with with-expressions.
 */
namespace Quavenia.Domain;

public sealed record PersonalDrop(
    Guid DropId,
    Guid SourceId,
    Guid CharacterId,
    string TableId,
    string DropClass,
    string EntryId,
    string Kind,
    string DefinitionId,
    string Rarity,
    int Quantity,
    bool Protected,
    string State,
    DateTimeOffset DroppedAt,
    DateTimeOffset? ExpiresAt,
    Guid? EncounterId = null);

/// <summary>
/// EncounterId defaults to null, so callers may omit it.
/// </summary>
public sealed record DropRollRequest(
    Guid SourceId,
    Guid CharacterId,
    string TableId,
    int MultiplierPermille,
    DropContext Context,
    Guid? EncounterId = null);

/// <summary>
/// RejectionCode is nullable, and callers get Rolls and Drops as read-only lists.
/// </summary>
public sealed record DropRollOutcome(
    bool Accepted,
    string? RejectionCode,
    IReadOnlyList<DropRoll> Rolls,
    IReadOnlyList<PersonalDrop> Drops,
    bool IsReplay);
