/*
 * Two byte enums: a default ProficiencyStatus is Unrestricted, while a zero Discipline names no
 * member.
 */
namespace Quavenia.Domain;

public enum ProficiencyStatus : byte { Unrestricted = 0, Untrained = 1, Trained = 2, Mastered = 3 }

public enum Discipline : byte { Striker = 1, Vanguard = 2, Warden = 3 }
