/*
 * Keeps a per-actor guard pool that fills from damage taken, drains steadily once a delay has
 * passed, and can be spent. Only the amount and the tick it was last set are stored. At derives
 * the current value on demand, and the other methods build on it.
 */
namespace Quavenia.Simulation.Group;

public sealed class GuardLedger {
    private int Maximum { get; }
    private int GainPercentOfDamage { get; }
    private int DecayPerSecond { get; }
    private int DecayDelayTicks { get; }
    private readonly Dictionary<string,(int Amount,long LastTick)> _state;
    private readonly Dictionary<string,int> _gainBonusPercent;
    public GuardLedger(int maximum,int gainPercentOfDamage,int decayPerSecond,int decayDelayTicks){ Maximum=maximum; GainPercentOfDamage=gainPercentOfDamage; DecayPerSecond=decayPerSecond; DecayDelayTicks=decayDelayTicks; _state=new(StringComparer.Ordinal); _gainBonusPercent=new(StringComparer.Ordinal); }
    public int At(string actor,long tick){
        if(!_state.TryGetValue(actor,out var s))return 0;
        var decayStart=s.LastTick+DecayDelayTicks;
        // Decay is DecayPerSecond per 30 ticks past the delay. With delay 60, rate 10, and 50
        // stored at tick 100, tick 190 is 30 ticks past, so 10 is lost and 40 is left. Unknown
        // actors read as 0.
        var lost=tick>decayStart?(tick-decayStart)*DecayPerSecond/30:0L;
        return (int)Math.Max(0,s.Amount-lost); }
    public void SetGainBonus(string actor,int percent)=>_gainBonusPercent[actor]=Math.Clamp(percent,0,100);
    public int GainFromDamage(string actor,int damageTaken,long tick){
        // Damage times base percent times (100 plus bonus), over 10000, computed in long and
        // capped at Maximum. For example, 200 damage at 25 percent with a bonus of 20 gives 60.
        var gain=(int)Math.Min(Maximum,Math.Max(0,damageTaken)*(long)GainPercentOfDamage*(100+_gainBonusPercent.GetValueOrDefault(actor))/10000);
        // A zero gain writes nothing, so the decay delay is not restarted.
        if(gain<=0)return At(actor,tick);
        var amount=Math.Min(Maximum,At(actor,tick)+gain);
        _state[actor]=(amount,tick);
        return amount; }
    public bool TrySpend(string actor,int cost,long tick){ var current=At(actor,tick); if(cost>current)return false;
        // Spending keeps the earlier LastTick, moved forward only as far as needed so decay already
        // applied is not counted again; it never delays decay. An actor without an entry
        // falls back to this tick.
        _state[actor]=(current-cost,_state.TryGetValue(actor,out var existing)?Math.Max(existing.LastTick,tick-DecayDelayTicks):tick); return true; }
    public void Remove(string actor)=>_state.Remove(actor);
}
