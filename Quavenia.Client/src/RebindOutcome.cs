/*
 * Seven rebind outcomes, numbered from zero, so an unset value reads as Applied rather than any
 * failure outcome.
 */
#nullable enable

namespace Quavenia.Client;

public enum RebindOutcome
{
    Applied,
    Unchanged,
    Conflict,
    Unknown,
    Invalid,
    Swapped,
    Cleared,
}
