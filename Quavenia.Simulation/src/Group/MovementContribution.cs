/*
 * Tracks each actor's recent positions and turns the distance they covered inside a sliding tick
 * window into a damage bonus percent. Record feeds samples in, BonusPercentAt reads them back, and
 * Remove drops an actor's history.
 */
namespace Quavenia.Simulation.Group;

public sealed class MovementContribution
{
    readonly MovementBonusSettings settings;
    readonly Dictionary<string,Queue<(long Tick,long X,long Y)>> samples=new(StringComparer.Ordinal);
    public MovementContribution(MovementBonusSettings settings)=>this.settings=settings;
    /// <summary>
    /// Pruning is measured from the tick just recorded, so a sample stays while its tick is at
    /// least tick minus WindowTicks; with a window of 30, recording at tick 100 drops samples from
    /// tick 69 and earlier.
    /// </summary>
    public void Record(string actorId,long tick,FixedVector2 center){if(!samples.TryGetValue(actorId,out var queue))samples[actorId]=queue=new();queue.Enqueue((tick,center.XMicroPixels,center.YMicroPixels));while(queue.Count>0&&queue.Peek().Tick<tick-settings.WindowTicks)queue.Dequeue();}
    public int BonusPercentAt(string actorId,long tick,int extraCapPercent=0)
    {
        if(!samples.TryGetValue(actorId,out var queue))return 0;
        long pixels=0;(long Tick,long X,long Y)? previous=null;
        // The first sample inside the window is only a starting point, so movement made before the
        // window opened is not counted.
        foreach(var sample in queue.Where(s=>s.Tick<=tick&&s.Tick>=tick-settings.WindowTicks))
        {
            if(previous.HasValue)pixels+=Math.Abs(sample.X-previous.Value.X)+Math.Abs(sample.Y-previous.Value.Y);
            previous=sample;
        }
        // Manhattan distance in micro-pixels, truncated to whole 10-pixel steps: 25 pixels is
        // 25,000,000, giving 2 steps. A negative extraCapPercent leaves the cap unchanged.
        long tenPixels=pixels/10_000_000;
        return (int)Math.Min(settings.MaximumBonusPercent+Math.Max(0,extraCapPercent),tenPixels*settings.BonusPercentPer10Pixels);
    }
    public void Remove(string actorId)=>samples.Remove(actorId);
}
