/*
 * Byte-backed classes numbered from 0, so a default value reads as Handshake.
 */
namespace Quavenia.Domain;

public enum MessageClass : byte
{
    Handshake = 0,
    Heartbeat = 1,
    Input = 2,
    Action = 3,
    Query = 4,
    Chat = 5
}
