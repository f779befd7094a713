/*
 * Four reconnect phases, numbered from zero, so an unset value reads as Connected.
 */
#nullable enable

namespace Quavenia.Client;

public enum ReconnectPhase
{
    Connected,
    Waiting,
    Connecting,
    GaveUp,
}
