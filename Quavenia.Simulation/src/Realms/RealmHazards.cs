using Quavenia.Domain;

namespace Quavenia.Simulation.Realms;

/// <summary>
/// One owner for a realm's hazard system — flood plane, molten surface (rising plane + lava pool field) or tornado
/// field, picked by the twist. Advances the enabled system once per server tick and offers one verdict per player via
/// <see cref="Effects"/> with flood priority.
/// </summary>
public sealed class RealmHazards
{
    public const string TwistFlood = "flash_floods";
    public const string TwistMolten = "molten_surface";
    public const string TwistTornadoes = "tornadoes";

    /// <summary>Builds the hazard system for the given twist; "none" builds nothing.</summary>
    public RealmHazards(HazardSettings settings, string twist, string seed, long restingWaterYMilli = 12000, Func<long, long> lavaFloorAtTile = null, long minXTile = -2000, long maxXTile = 2000)
    {
        Settings = settings;
        Twist = twist;
        switch (twist)
        {
            case TwistFlood:
                // Each system gets its own salted seed, so the same realm seed gives independent
                // draws per hazard.
                FlashFlood = new FlashFlood(settings.Flood, seed + "|flood", restingWaterYMilli);
                break;
            case TwistMolten:
                // Without a floor function every pool rests at 30 tiles.
                MoltenSurface = new MoltenSurface(settings.Molten, seed + "|molten", minXTile, maxXTile, lavaFloorAtTile ?? (_ => 30000));
                break;
            case TwistTornadoes:
                // The twister lane is forced to the realm's tile span, overriding any bounds in
                // the settings.
                Tornado = new TornadoField(settings.Tornado with { MinX = minXTile, MaxX = maxXTile }, seed + "|tornado");
                break;
            case "none":
                // control realm — no hazard
                break;
            default:
                // An unknown twist fails at construction instead of silently building a realm with
                // no hazard.
                throw new ArgumentException($"Unknown twist '{twist}'.", nameof(twist));
        }
    }

    public HazardSettings Settings { get; }

    public string Twist { get; }

    public FlashFlood FlashFlood { get; }

    public MoltenSurface MoltenSurface { get; }

    public TornadoField Tornado { get; }

    public long Tick { get; private set; }

    /// <summary>One server tick of every enabled system.</summary>
    public void Advance()
    {
        // The tick counter advances even in a "none" realm, so snapshots still carry a rising
        // tick.
        Tick += 1;
        FlashFlood?.Advance();
        MoltenSurface?.Advance();
        Tornado?.Advance();
    }

    /// <summary>The verdict for each player this tick, flood first.</summary>
    public IReadOnlyList<HazardEffect> Effects(IReadOnlyList<PlayerProbe> players)
    {
        var list = new List<HazardEffect>();
        foreach (var p in players)
        {
            // At most one system is ever built, so the null-coalescing chain just picks whichever
            // exists; players with no effect are left out.
            var effect = FlashFlood?.EffectOn(p) ?? MoltenSurface?.EffectOn(p) ?? Tornado?.EffectOn(p);
            if (effect != null) list.Add(effect);
        }

        return list;
    }

    /// <summary>The room's current hazard state, for the snapshot.</summary>
    public HazardSnapshot Snapshot() => new(
        Twist,
        Tick,
        (byte)(FlashFlood?.Plane.Phase ?? MoltenSurface?.Plane.Phase ?? HazardPhase.Calm),
        FlashFlood?.Plane.TicksLeftInPhase ?? MoltenSurface?.Plane.TicksLeftInPhase ?? 0,
        FlashFlood?.SurfaceYMilli ?? MoltenSurface?.Pools.Select(LavaSurfaceY).DefaultIfEmpty(0).Max() ?? 0,
        MoltenSurface?.Pools.SelectMany(p => new[] { p.MinXMilli, p.MaxXMilli }).ToArray() ?? Array.Empty<long>(),
        Tornado?.Twisters.Select(t => new TwisterView(t.Id, t.XMilli, t.Forming)).ToArray() ?? Array.Empty<TwisterView>());

    private long LavaSurfaceY(LavaPool p) => MoltenSurface.LavaSurfaceY(p);
}
