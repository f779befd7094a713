using System;
using Quavenia.Protocol;
using Quavenia.Domain;

namespace Quavenia.Client;

/// <summary>One member line of the party panel.</summary>
public sealed record PartyRow(Guid CharacterId, string Name, bool IsLeader, bool Connected, bool IsSelf, string Marker);
