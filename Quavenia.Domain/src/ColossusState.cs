/*
 * Byte-backed states are numbered from 1, so a zero value names no member.
 */
namespace Quavenia.Domain;

public enum ColossusState : byte
{
    Preparing = 1,
    Active = 2,
    Completed = 3,
    Failed = 4,
    Aborted = 5,
    Recovering = 6
}
