/*
 * Two byte-backed statuses, 1 and 2; a zero value matches neither.
 */
namespace Quavenia.Domain;

public enum RunStatus : byte { Open = 1, Closed = 2 }
