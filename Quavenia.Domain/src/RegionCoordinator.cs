using System;

namespace Quavenia.Domain;

/// <summary>Process registration request sent to the coordinator.</summary>
public sealed record CoordinatorProcessRequest(
    string ProcessName,
    Guid InstanceId,
    string RealmId,
    string? Endpoint = null
);

/// <summary>Assign request for one region.</summary>
public sealed record CoordinatorAssignRequest(
    string ProcessName,
    Guid InstanceId,
    string RealmId,
    string RegionId
);

/// <summary>Owner renewal request for one region.</summary>
public sealed record CoordinatorRenewRequest(
    string ProcessName,
    Guid InstanceId,
    string RealmId,
    string RegionId,
    long Epoch,
    int Sessions = 0,
    int Capacity = 0
);

/// <summary>Coordinator response.</summary>
public sealed record CoordinatorResult(
    bool Accepted,
    string? Rejection,
    long Epoch = 0
);
