namespace Quavenia.Simulation.Group;

/// <summary>One resolved verdict — the proof beside the shape.</summary>
/// <remarks>
/// <para>
/// <see cref="Dodged"/> records whether the hit was avoided;
/// <see cref="RawDamage"/> is the attack's damage before reduction and
/// <see cref="Damage"/> what was actually applied.
/// </para>
/// </remarks>
public sealed record MineHit(
    string PlayerId,
    string SourceId,
    string Attack,
    int RawDamage,
    int Damage,
    bool Dodged,
    long Tick);
