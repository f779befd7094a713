/*
 * Immutable record carrying one action request; unset coordinates default to zero, and slot and
 * expected revision to -1.
 */
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.World;

public sealed record HutCommand(Guid OperationId, string Action, long X = 0, long Y = 0, string Item = "", long ExpectedRevision = -1, int Slot = -1, bool Single = false);
