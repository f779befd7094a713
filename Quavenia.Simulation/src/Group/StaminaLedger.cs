/*
 * Tracks per-actor stamina that starts full, is spent in chunks, and refills after a delay at a
 * rate raised by an optional per-actor bonus. At derives the current value from the stored amount
 * and the last spend tick.
 */
namespace Quavenia.Simulation.Group;

public sealed class StaminaLedger {
    private int Maximum { get; }
    private int RegenPerSecond { get; }
    private int RegenDelayTicks { get; }
    private readonly Dictionary<string, (int Amount, long LastTick)> _state;
    private readonly Dictionary<string, int> _bonusPercent;
    public StaminaLedger(int maximum,int regenPerSecond,int regenDelayTicks){ Maximum=maximum; RegenPerSecond=regenPerSecond; RegenDelayTicks=regenDelayTicks; _state=new(StringComparer.Ordinal); _bonusPercent=new(StringComparer.Ordinal); }
    public void SetRegenBonus(string actor,int percent)=>_bonusPercent[actor]=Math.Clamp(percent,0,100);
    public int At(string actor,long tick){
        if(!_state.TryGetValue(actor,out var s))return Maximum;
        var refillStart=s.LastTick+RegenDelayTicks;
        // Refill is RegenPerSecond per 30 ticks, scaled by (100 plus bonus)/100. Rate 15, bonus 20
        // and 60 ticks past the delay give 60*15*120/100/30 = 36, capped at Maximum.
        var earned=tick>refillStart?(tick-refillStart)*RegenPerSecond*(100+_bonusPercent.GetValueOrDefault(actor))/100/30:0;
        return (int)Math.Min(Maximum,s.Amount+earned); }
    /// <summary>
    /// A successful spend stamps the current tick, restarting the regen delay.
    /// </summary>
    public bool TrySpend(string actor,int cost,long tick){ var current=At(actor,tick); if(cost>current)return false; _state[actor]=(current-cost,tick); return true; }
    /// <summary>
    /// Only the amount is dropped, so the actor reads as full again, while any regen bonus entry
    /// stays.
    /// </summary>
    public void Remove(string actor)=>_state.Remove(actor);
}
