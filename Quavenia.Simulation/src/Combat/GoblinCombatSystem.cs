/*
 * Declares three int-backed enums; the first member of each is zero, its default value.
 */
namespace Quavenia.Simulation.Combat;

public enum AttackKind { Light, Heavy }

public enum GoblinState { Idle, Detect, Approach, Telegraph, Attack, Recover, Dead }

public enum ActionPhase { Windup, Active, Recovery, Complete }
