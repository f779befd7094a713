/*
 * Two enums: the weapon a character holds, starting with None, and four callback kinds.
 */
namespace Quavenia.Client;

public enum CharacterWeapon
{
    None,
    Sword,
    Pickaxe,
    Hammer,
    Axe,
}

public enum CallbackKind
{
    NotCallback,
    Denied,
    Invalid,
    Code,
}
