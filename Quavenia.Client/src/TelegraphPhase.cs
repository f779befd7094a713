/*
 * Four telegraph phases, numbered from zero, so an unset value reads as None.
 */
#nullable enable

namespace Quavenia.Client;

public enum TelegraphPhase
{
    None,
    Warning,
    Active,
    Resolved,
}
