using System;

namespace Quavenia.Domain;

/// <summary>Per-instance binding record. PickedUpAt is the wall-clock of the pickup intent.</summary>
public sealed record ItemBindingInfo(
    Guid InstanceId,
    BindPolicy Policy,
    DateTimeOffset? PickedUpAt,
    BindState State,
    DateTimeOffset? TradeableUntil);

/// <summary>Result of an instance grant.</summary>
public sealed record GrantInstanceResult(
    bool Accepted,
    string? RejectionCode,
    Guid InstanceId,
    bool IsReplay);
