/*
 * Describes one party member: identity, name, leader flag, connection, seat.
 */
using System;

namespace Quavenia.Protocol;

public sealed record PartyMemberMessage(
    Guid CharacterId,
    string DisplayName,
    bool IsLeader,
    bool Connected,
    byte Seat);
