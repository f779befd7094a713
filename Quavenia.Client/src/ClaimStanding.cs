/*
 * Seven claim standings, numbered from zero, so an unset value reads as Unknown.
 */
#nullable enable

namespace Quavenia.Client;

public enum ClaimStanding
{
    Unknown,
    Wilderness,
    Protected,
    Owner,
    Builder,
    Member,
    Visitor,
}
