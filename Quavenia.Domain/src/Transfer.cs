/*
 * Immutable records describe a character transfer between regions: its stored state, an
 * operation's outcome, and the request for the prepare step.
 */
using System;

namespace Quavenia.Domain;

/// <summary>
/// Destination epoch, endpoint and reservation expiry are nullable, and timestamps are held as
/// strings.
/// </summary>
public sealed record TransferRecord(
    Guid TransferId,
    Guid CharacterId,
    string RealmId,
    string SourceRegion,
    string DestinationRegion,
    long SourceEpoch,
    long? DestinationEpoch,
    TransferPhase Phase,
    long Revision,
    TransferRecovery Recovery,
    string PhaseDeadlineUtc,
    string CreatedAtUtc,
    string UpdatedAtUtc,
    long EntryXMicroPixels,
    long EntryYMicroPixels,
    string LastError,
    string? DestinationEndpoint = null,
    string? ReservationExpiresUtc = null);

/// <summary>
/// Replay defaults to false when omitted.
/// </summary>
public sealed record TransferResult(
    bool Accepted,
    string? Rejection,
    TransferRecord? Transfer,
    bool Replay = false);

/// <summary>
/// Entry coordinates are optional here, unlike on TransferRecord.
/// </summary>
public sealed record TransferPrepareRequest(
    Guid TransferId,
    Guid CharacterId,
    string ProcessName,
    Guid InstanceId,
    string RealmId,
    string SourceRegion,
    long SourceEpoch,
    string DestinationRegion,
    long? EntryXMicroPixels = null,
    long? EntryYMicroPixels = null);
