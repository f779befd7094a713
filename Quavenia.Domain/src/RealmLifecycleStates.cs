/*
 * Two byte enums of lifecycle states, each numbered from 1, so a zero value names no state.
 */
namespace Quavenia.Domain;

public enum DoomsdayState : byte
{
    Scheduled = 1,
    Warning = 2,
    Evacuation = 3,
    CataclysmAwake = 4,
    Unravelling = 5,
    Wiped = 6,
    Reborn = 7,
    Aborted = 8
}

public enum RiftState : byte
{
    Scheduled = 1,
    Open = 2,
    Closed = 3,
    Cleaned = 4
}
