/*
 * Five connection cues, numbered from zero, so an unset value reads as Connecting.
 */
#nullable enable

namespace Quavenia.Client;

public enum ConnectionCue
{
    Connecting,
    Online,
    Waiting,
    Offline,
    Reconnecting,
}
