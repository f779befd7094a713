/*
 * Four byte-backed enums, each with an explicit zero member, so their defaults are None, Free,
 * None and Undiscovered.
 */
namespace Quavenia.Domain;

public enum AbilityResource : byte { None = 0, Stamina = 1, Guard = 2, Focus = 3 }

public enum BindState : byte { Free = 0, TradeWindow = 1, Bound = 2 }

public enum BindPolicy : byte { None = 0, Unique = 1, Trophy = 2 }

public enum MapCellClass : byte { Undiscovered = 0, Air = 1, Mixed = 2, Solid = 3 }
