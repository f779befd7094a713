/*
 * Declares six byte-backed boss states, numbered from zero in listed order.
 */
namespace Quavenia.Simulation.Boss;

public enum BossState : byte { Idle, Engaged, Telegraph, Active, Recover, Dead }
