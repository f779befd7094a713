/*
 * Outcome codes for applying a terrain delta; Applied is 0, the default value.
 */
namespace Quavenia.World;

public enum TerrainDeltaApplyResult { Applied, Stale, RevisionGap, InvalidDelta, AlreadyApplied, RevisionConflict }
