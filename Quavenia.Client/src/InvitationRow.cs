using System;
using Quavenia.Protocol;
using Quavenia.Domain;

namespace Quavenia.Client;

/// <summary>An open invitation as the client sees it: party id, inviter, and the seconds left.</summary>
public sealed record InvitationRow(Guid PartyId, string FromName, int SecondsLeft);
