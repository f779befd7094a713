/*
 * Declares byte-backed hazard phases numbered in listed order, with Calm as zero and default.
 */
namespace Quavenia.Simulation.Realms;

public enum HazardPhase : byte { Calm, Telegraph, Rise, Peak, Drain }
