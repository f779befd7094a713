/*
 * Declares byte-backed enums; defaults are InProgress and EntryHall, since their first members are
 * zero.
 */
namespace Quavenia.Simulation.Group;

public enum MineOutcome : byte { InProgress, Completed, Failed }

public enum MineRoom : byte { EntryHall, Gallery, GuardianHall }
