namespace Quavenia.Simulation.Group;

/// <summary>
/// Exposed weak points per target: while one is open, hits on that target deal its damage percent,
/// never above the striker weak-point cap. One window per target; a newer exposure replaces the old.
/// </summary>
public sealed class WeakPointLedger
{
    private readonly StrikerSettings _settings;
    private readonly Dictionary<string, (int Percent, long ExpiresTick)> _exposed = new(StringComparer.Ordinal);

    public WeakPointLedger(StrikerSettings settings) => _settings = settings;

    /// <summary>Opens the target's weak point for the given ticks, from this tick.</summary>
    public void Expose(string targetId, long tick, int durationTicks, int damagePercent) =>
        _exposed[targetId] = (damagePercent, tick + durationTicks);

    /// <summary>Closes the target's weak point at once.</summary>
    public void Close(string targetId) => _exposed.Remove(targetId);

    /// <summary>The window covers ticks before its expiry, so it is closed at that tick.</summary>
    public bool IsExposed(string targetId, long tick) =>
        _exposed.TryGetValue(targetId, out var window) && tick < window.ExpiresTick;

    /// <summary>The damage percent a hit on the target deals now; 100 when nothing is exposed. The extra cap raises the cap.</summary>
    public int PercentAt(string targetId, long tick, int extraCapPercent = 0) =>
        IsExposed(targetId, tick)
            ? Math.Min(_exposed[targetId].Percent, _settings.WeakPoint.MaximumDamagePercent + extraCapPercent)
            : 100;
}
