/*
 * Runs the striker role's two abilities: a lunge that hits its target at once, and a knife that
 * becomes a projectile and only moves, hits or expires when Advance is called. Both abilities
 * share one order: replay an operation already accepted for the actor, validate the request, set
 * the cooldown, then remember the result. Hit damage combines the actor's movement bonus from
 * MovementContribution with the target's weak-point percent from WeakPointLedger, both widened by
 * the kit effect.
 */
namespace Quavenia.Simulation.Group;

public sealed class StrikerActions
{
    readonly GroupCombatSettings settings;readonly MovementContribution movement;readonly WeakPointLedger weakPoints;readonly KitEffects effects;
    /// <summary>
    /// Per actor, only this many accepted operation ids stay replayable; older ones are forgotten
    /// first in, first out.
    /// </summary>
    public const int RememberedOperations=64;
    /// <summary>
    /// Tick from which an actor may use an ability again; a missing entry counts as tick 0, so the
    /// ability is ready.
    /// </summary>
    readonly Dictionary<(string Actor,string Ability),long> _readyAt=new();
    readonly Dictionary<(string Actor,Guid Operation),StrikerResult> _accepted=new();
    /// <summary>
    /// Acceptance order of operation ids per actor, used to evict from _accepted.
    /// </summary>
    readonly Dictionary<string,Queue<Guid>> _order=new(StringComparer.Ordinal);
    readonly List<KnifeProjectile> _projectiles=new();
    public StrikerActions(GroupCombatSettings settings,MovementContribution movement,WeakPointLedger weakPoints,KitEffects effects){this.settings=settings;this.movement=movement;this.weakPoints=weakPoints;this.effects=effects;}
    public IReadOnlyList<KnifeProjectile> Projectiles=>_projectiles;
    public long ReadyAtTick(string actorId,string ability)=>_readyAt.TryGetValue((actorId,ability),out long ready)?ready:0;

    public StrikerResult Lunge(GroupActor actor,StrikerRequest request,StrikerTarget? target,long tick)
    {
        // Replay comes before validation, so a repeated operation returns its first result even
        // while the ability is now on cooldown.
        var replay=Replay(actor.Id,request.OperationId);if(replay!=null)return replay;
        var invalid=Validate(actor,request,"lunge",tick);if(invalid!=null)return invalid;
        if(target is null||!target.Value.Alive)return StrikerResult.Reject("target_invalid");
        var definition=settings.Striker.Lunge;if(!VanguardActions.InRange(actor.Center,target.Value.Center,definition.RangePixels))return StrikerResult.Reject("out_of_range");
        _readyAt[(actor.Id,"lunge")]=tick+definition.CooldownTicks;
        return Remember(actor.Id,request.OperationId,new(true,null,Hit(actor.Id,target.Value.Id,definition.Damage,tick),null,false));
    }

    public StrikerResult ThrowKnife(GroupActor actor,StrikerRequest request,long tick)
    {
        var replay=Replay(actor.Id,request.OperationId);if(replay!=null)return replay;
        var invalid=Validate(actor,request,"knife",tick);if(invalid!=null)return invalid;
        var definition=settings.Striker.Knife;
        // Each aim component must lie within ±10000 and the vector must not be zero, so it has a
        // direction.
        if(Math.Abs((long)request.AimX)>10000||Math.Abs((long)request.AimY)>10000||(request.AimX==0&&request.AimY==0))return StrikerResult.Reject("aim_invalid");
        if(_projectiles.Count(p=>p.OwnerId==actor.Id)>=definition.MaximumActive)return StrikerResult.Reject("too_many_projectiles");
        // For an aim of (3,4) the length is 5, and the step is scaled by the knife speed in
        // micro-pixels. With a speed of 6 that scale is 6,000,000, giving a step of (3,600,000,
        // 4,800,000).
        long length=Isqrt((long)request.AimX*request.AimX+(long)request.AimY*request.AimY);
        long stepScale=definition.SpeedPixelsPerTick*1_000_000;
        var projectile=new KnifeProjectile(Guid.NewGuid(),actor.Id,tick,actor.Center.XMicroPixels,actor.Center.YMicroPixels,request.AimX*stepScale/length,request.AimY*stepScale/length,0);
        _projectiles.Add(projectile);
        _readyAt[(actor.Id,"knife")]=tick+definition.CooldownTicks;
        return Remember(actor.Id,request.OperationId,new(true,null,null,projectile.Id,false));
    }

    public IReadOnlyList<StrikeHit> Advance(long tick,IReadOnlyList<StrikerTarget> targets)
    {
        var definition=settings.Striker.Knife;var hits=new List<StrikeHit>();
        long maximumScaled=definition.MaximumRangePixels*1_000_000L;
        // Iterating backwards lets RemoveAt drop a knife without shifting ones not yet visited.
        for(int index=_projectiles.Count-1;index>=0;index--)
        {
            // Lifetime is inclusive: a knife spawned at tick 10 with a lifetime of 5 still flies
            // at tick 15.
            var projectile=_projectiles[index];bool active=tick-projectile.SpawnTick<=definition.LifetimeTicks;bool consumed=false;
            // Each tick is split into four quarter steps, and each is tested for a hit, so a fast
            // knife is less likely to pass over a small target. Travel grows by the Manhattan
            // length of each quarter step.
            if(active)for(int substep=1;substep<=4&&!consumed&&projectile.TravelledMicroPixels<maximumScaled;substep++)
            {
                long x=projectile.XMicroPixels+projectile.StepXMicroPixels/4;long y=projectile.YMicroPixels+projectile.StepYMicroPixels/4;long travelled=projectile.TravelledMicroPixels+(Math.Abs(projectile.StepXMicroPixels)+Math.Abs(projectile.StepYMicroPixels))/4;
                projectile=projectile with{XMicroPixels=x,YMicroPixels=y,TravelledMicroPixels=travelled};
                // Sorting by id makes the choice deterministic when the knife overlaps several
                // targets; only the first is hit.
                foreach(var target in targets.OrderBy(t=>t.Id,StringComparer.Ordinal))
                {
                    if(!target.Alive||!Inside(target,x,y))continue;
                    hits.Add(Hit(projectile.OwnerId,target.Id,definition.Damage,tick));consumed=true;break;
                }
            }
            // A knife that hit, outlived its lifetime or reached its maximum range is removed.
            // Otherwise its moved copy is stored back.
            if(consumed||!active||projectile.TravelledMicroPixels>=maximumScaled)_projectiles.RemoveAt(index);else _projectiles[index]=projectile;
        }
        return hits;
    }
    public void RemoveActor(string actorId)=>_projectiles.RemoveAll(p=>p.OwnerId==actorId);

    /// <summary>
    /// The hit box edges are inclusive and the half extents are converted from pixels to
    /// micro-pixels.
    /// </summary>
    static bool Inside(StrikerTarget target,long x,long y)=>Math.Abs(x-target.Center.XMicroPixels)<=target.HalfWidthPixels*1_000_000L&&Math.Abs(y-target.Center.YMicroPixels)<=target.HalfHeightPixels*1_000_000L;
    StrikeHit Hit(string actorId,string targetId,int baseDamage,long tick)
    {
        // Perfect Form raises both caps while it lasts.
        var form=effects.PerfectForm(actorId,tick);int movementBonus=movement.BonusPercentAt(actorId,tick,form.Movement);int weakPoint=weakPoints.PercentAt(targetId,tick,form.WeakPoint);
        // With a movement bonus of 20 and a weak point of 150, the total is 120 × 150 / 100 = 180
        // percent before the cap. On a base of 10, that gives 18 damage, and damage never drops
        // below 1.
        long total=Math.Min((100L+movementBonus)*weakPoint/100,settings.Striker.MaximumTotalPercent);
        return new(actorId,targetId,(int)Math.Max(1,baseDamage*total/100),baseDamage,movementBonus,weakPoint>100,tick);
    }
    StrikerResult? Validate(GroupActor actor,StrikerRequest request,string ability,long tick)
    {
        // Checks run in this order, so only the first failing reason is reported.
        if(request.OperationId==Guid.Empty)return StrikerResult.Reject("operation_invalid");
        if(actor.Role!=CombatRole.Striker)return StrikerResult.Reject("wrong_role");
        if(!actor.Alive)return StrikerResult.Reject("actor_dead");
        return tick<ReadyAtTick(actor.Id,ability)?StrikerResult.Reject("on_cooldown"):null;
    }
    StrikerResult? Replay(string actorId,Guid operationId)
    {
        if(!_accepted.TryGetValue((actorId,operationId),out var result))return null;
        // The stored result keeps IsReplay false; only the returned copy is marked.
        return result with{IsReplay=true};
    }
    StrikerResult Remember(string actorId,Guid operationId,StrikerResult result)
    {
        _accepted[(actorId,operationId)]=result;if(!_order.TryGetValue(actorId,out var queue))_order[actorId]=queue=new();queue.Enqueue(operationId);
        while(queue.Count>RememberedOperations)_accepted.Remove((actorId,queue.Dequeue()));
        return result;
    }
    static long Isqrt(long value)
    {
        // The floating-point root is corrected both ways to an exact floor. The result is at least
        // 1, so it is safe as a divisor.
        long estimate=(long)Math.Sqrt(value);while(estimate*estimate>value)estimate--;while((estimate+1)*(estimate+1)<=value)estimate++;return Math.Max(1,estimate);
    }
}

/// <summary>A striker's request: the operation, the aim (for a knife) and the target (for a lunge).</summary>
public sealed record StrikerRequest(Guid OperationId,int AimX,int AimY,string? TargetId);

/// <summary>What a striker can hit: an enemy's centre, its half extents and whether it still stands.</summary>
public readonly record struct StrikerTarget(string Id,FixedVector2 Center,int HalfWidthPixels,int HalfHeightPixels,bool Alive);

/// <summary>One striker hit after the movement and weak-point bonuses; BaseDamage is before them.</summary>
public sealed record StrikeHit(string ActorId,string TargetId,int Damage,int BaseDamage,int MovementBonusPercent,bool WeakPoint,long Tick);

/// <summary>A lunge carries its hit; a knife throw carries its projectile id and hits later.</summary>
public sealed record StrikerResult(bool Accepted,string? Reason,StrikeHit? Hit,Guid? ProjectileId,bool IsReplay)
{
    /// <summary>Rejections carry no hit, no projectile and no replay flag.</summary>
    public static StrikerResult Reject(string reason)=>new(false,reason,null,null,false);
}

/// <summary>A thrown knife in flight: where it is, its step per tick and how far it has gone, in micro-pixels.</summary>
public sealed record KnifeProjectile(Guid Id,string OwnerId,long SpawnTick,long XMicroPixels,long YMicroPixels,long StepXMicroPixels,long StepYMicroPixels,long TravelledMicroPixels);
