/*
 * RateDecision is byte-backed from 0, defaulting to Allowed; ReconnectOutcome is int-backed,
 * defaulting to None.
 */
namespace Quavenia.Domain;

public enum RateDecision : byte { Allowed = 0, Throttled = 1, Abusive = 2 }

public enum ReconnectOutcome { None, Resumed, Closed }
