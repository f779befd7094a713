/*
 * Byte-backed states are numbered from 1, so a zero value matches no member.
 */
namespace Quavenia.Domain;

public enum ParticipantState : byte { Inside = 1, Disconnected = 2, Left = 3 }
