/*
 * Declares byte-backed enums for targeting, hazard shapes, guardian states and combat roles, with
 * explicit values.
 */
namespace Quavenia.Simulation.Group;

public enum TargetingMode : byte
{
    /// <summary>
    /// No member is zero, so a defaulted TargetingMode or CombatRole matches no named member.
    /// </summary>
    Threat = 1,
    Scripted = 2,
}

public enum HazardKind : byte
{
    Circle = 0,
    Ring = 1,
    Box = 2,
}

public enum GuardianState : byte
{
    Dormant = 0,
    Opening = 1,
    Telegraph = 2,
    Active = 3,
    Recover = 4,
    Exposed = 5,
    Defeated = 6,
}

public enum CombatRole : byte
{
    Vanguard = 1,
    Striker = 2,
    Warden = 3,
}
