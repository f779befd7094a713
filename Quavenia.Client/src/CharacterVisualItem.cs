using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Quavenia.Client;

/// <summary>
/// One piece of equipment as it appears in a character's paper doll.
///
/// Holds the texture to draw from (<see cref="TexturePath"/>), the slot the
/// piece belongs to (<see cref="Slot"/>), the atlas frames that compose the
/// piece (<see cref="Components"/>, keyed by name), and the visual extent
/// of a weapon (<see cref="WeaponWidth"/>).
/// </summary>
public sealed record CharacterVisualItem(
    string Id,
    string Slot,
    string TexturePath,
    IReadOnlyDictionary<string, Rect2> Components,
    float WeaponWidth);
