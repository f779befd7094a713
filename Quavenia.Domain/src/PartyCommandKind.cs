/*
 * Nine byte-backed commands numbered 1 to 9; a zero value names none.
 */
namespace Quavenia.Domain;

public enum PartyCommandKind : byte
{
    Create = 1,
    Invite = 2,
    Accept = 3,
    Leave = 4,
    SetLeader = 5,
    EnterEncounter = 6,
    ExitEncounter = 7,
    Disband = 8,
    Kick = 9
}
