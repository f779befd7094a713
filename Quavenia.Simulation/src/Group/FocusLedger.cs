/*
 * Keeps each actor's focus as a value stamped with the tick it was set, and works out the live
 * amount on each read instead of every tick. TrySpend and Grant both read At and then rebase the
 * stored pair. A spend restarts the regeneration delay, while a grant never does.
 */
using System;
using System.Collections.Generic;

namespace Quavenia.Simulation.Group;

/// <summary>Tick-based Warden focus ledger. A spend records its tick for the regeneration; bonus percent in 0..100.</summary>
public sealed class FocusLedger
{
    private FocusSettings _settings;
    private readonly Dictionary<string, (int Value, long RecordedAtTick)> _state;
    private readonly Dictionary<string, int> _bonusPercent;

    public FocusLedger(FocusSettings settings)
    {
        _settings = settings;
        _state = new Dictionary<string, (int, long)>(StringComparer.Ordinal);
        _bonusPercent = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>Clamped to 0..100.</summary>
    public void SetRegenBonus(string actorId, int percent) => _bonusPercent[actorId] = Math.Clamp(percent, 0, 100);

    public int At(string actorId, long tick)
    {
        // An actor with no entry, including one just removed, counts as having full focus.
        if (!_state.TryGetValue(actorId, out var s)) return _settings.Maximum;
        var regenStart = s.RecordedAtTick + _settings.RegenDelayTicks;
        // The division by 30 treats 30 ticks as one second: with RegenPerSecond 6 and a 50 percent
        // bonus, 60 ticks past the delay give 60*6*150/100/30 = 18.
        var regained = tick <= regenStart ? 0L
            : (tick - regenStart) * _settings.RegenPerSecond * (100 + _bonusPercent.GetValueOrDefault(actorId)) / 100 / 30;
        return (int)Math.Min(_settings.Maximum, s.Value + regained);
    }

    public bool TrySpend(string actorId, int cost, long tick)
    {
        var current = At(actorId, tick);
        if (cost > current) return false;
        _state[actorId] = (current - cost, tick);
        return true;
    }

    /// <summary>An in-delay grant keeps the remaining delay; otherwise regeneration continues at once.</summary>
    public void Grant(string actorId, int amount, long tick)
    {
        if (amount <= 0) return;
        var granted = Math.Min(_settings.Maximum, At(actorId, tick) + amount);
        var restRetained = _state.TryGetValue(actorId, out var previous) && tick < previous.RecordedAtTick + _settings.RegenDelayTicks;
        // Rebasing to tick minus the delay puts the regeneration start exactly at this tick, so At
        // counts regeneration onward from the granted value.
        _state[actorId] = (granted, restRetained ? previous.RecordedAtTick : tick - _settings.RegenDelayTicks);
    }

    public void Remove(string actorId) => _state.Remove(actorId);
}
