namespace Quavenia.Domain;

/// <summary>
/// A request for one step of moving an instance between regions, and the reply to it.
/// </summary>
public sealed record TransferStepRequest(Guid TransferId, string ProcessName, Guid InstanceId, string RealmId, string Step);
/// <summary>
/// DestinationEpoch defaults to null, so callers may leave it out. Entry coordinates are whole
/// micro-pixel counts held in long values.
/// </summary>
public sealed record TransferReply(bool Accepted, string? Rejection, string Phase, string DestinationEndpoint, long EntryXMicroPixels, long EntryYMicroPixels, long? DestinationEpoch = null);

/// <summary>Where a region is found and whether to cross (friendship).</summary>
public sealed record RegionLocation(string RegionId, long Epoch, string Endpoint);
public sealed record FriendLink(Guid OtherId, FriendState State);
public sealed record SocialResult(bool Accepted, string? RejectionCode);
