/*
 * Eight cursor modes, numbered from zero, so an unset value reads as Pointer.
 */
#nullable enable

namespace Quavenia.Client;

public enum CursorMode
{
    Pointer,
    Mine,
    Chop,
    Hammer,
    Place,
    Attack,
    Interact,
    Pour,
}
