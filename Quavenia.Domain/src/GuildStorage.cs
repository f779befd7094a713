/*
 * Holds a guild's storage state as an immutable snapshot and reports each storage operation's
 * outcome by its operation id, with factory methods for accepted and rejected results.
 */
namespace Quavenia.Domain;

public sealed record GuildStorageSnapshot(
    Guid GuildId,
    GuildRole WithdrawMinimumRole,
    long TreasuryGold,
    IReadOnlyList<GuildStorageStack> Stacks,
    IReadOnlyList<GuildProject> Projects);

public sealed record StorageResult(Guid OperationId, bool Accepted, string? RejectionCode, Guid? ProjectId = null, string? ProjectStatus = null, bool IsReplay = false)
{
    public static StorageResult Accept(Guid operationId, Guid? projectId = null, string? projectStatus = null) => new(operationId, true, null, projectId, projectStatus);
    /// <summary>
    /// A rejection carries only its code, so project id, project status and the replay flag keep
    /// their defaults.
    /// </summary>
    public static StorageResult Reject(Guid operationId, string code) => new(operationId, false, code);
}
