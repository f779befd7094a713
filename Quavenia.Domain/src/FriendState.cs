/*
 * Byte-backed states are numbered from 1, so a zero value matches no member.
 */
namespace Quavenia.Domain;

public enum FriendState : byte { Friend = 1, Incoming = 2, Outgoing = 3 }
