using Quavenia.Domain;

namespace Quavenia.Simulation.Realms;

/// <summary>
/// A seeded tornado field: twisters spawn on a bounded cadence at random points of the lane span, hold a telegraph,
/// then sweep along the lane, bouncing off its edges, until they dissipate. A player caught by an active twister is
/// thrown away from its centre and lifted.
/// </summary>
public sealed class TornadoField
{
    private readonly TornadoSettings _s;
    private readonly DrawStream _stream;
    private readonly List<(int Id, long XMilli, int Dir, int Age)> _active = new();
    private int _nextId;

    /// <param name="settings">Realm-scaled twister settings — the field uses its MinX/MaxX lane span</param>
    /// <param name="seed">The realm's own salt</param>
    public TornadoField(TornadoSettings settings, string seed)
    {
        _s = settings;
        _stream = new DrawStream(seed);
        // The first spawn falls between SpawnMinTicks and SpawnMaxTicks inclusive, drawn from the
        // same stream as later spawns and positions.
        _untilSpawn = _s.SpawnMinTicks + _stream.Next(_s.SpawnMaxTicks - _s.SpawnMinTicks + 1);
    }

    /// <summary>Current twisters in spawn order (the snapshot projects it).</summary>
    public IReadOnlyList<Twister> Twisters => _active.Select(t => new Twister(t.Id, t.XMilli, t.Dir, t.Age, t.Age < _s.TelegraphTicks)).ToArray();

    private int _untilSpawn;

    /// <summary>One server tick: move, then spawn-roll. Call exactly once per tick.</summary>
    public void Advance()
    {
        // Walking backwards lets RemoveAt drop dissipated twisters without skipping the next
        // entry.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var (id, x, dir, age) = _active[i];
            age += 1;
            // A twister lives TelegraphTicks + LifeTicks ticks in all, counting the tick it is
            // removed on.
            if (age >= _s.TelegraphTicks + _s.LifeTicks) // dissipated
            {
                _active.RemoveAt(i);
                continue;
            }
            // Movement starts the tick after the telegraph ends, so a twister stays put through
            // age TelegraphTicks.
            if (age > _s.TelegraphTicks)
            {
                x += (long)dir * _s.SpeedMilliTilesPerTick;
                // Clamping to the edge and flipping direction keeps every twister inside
                // MinX..MaxX tiles.
                if (x < _s.MinX * 1000L) { x = _s.MinX * 1000L; dir = 1; } // bounce off the field's edges
                if (x > _s.MaxX * 1000L) { x = _s.MaxX * 1000L; dir = -1; }
            }
            _active[i] = (id, x, dir, age);
        }

        // The countdown keeps running while the field is full, so a blocked spawn waits for a
        // whole new interval.
        if (--_untilSpawn > 0) return;
        _untilSpawn = _s.SpawnMinTicks + _stream.Next(_s.SpawnMaxTicks - _s.SpawnMinTicks + 1);
        if (_active.Count >= _s.MaxActive) return; // the field is full
        int span = (int)(_s.MaxX - _s.MinX);
        // Spawn X is a whole tile in MinX..MaxX inclusive; the direction is a fair coin.
        _active.Add((_nextId++, (_s.MinX + _stream.Next(span + 1)) * 1000L, _stream.Next(2) == 0 ? -1 : 1, Age: 0));
    }

    /// <summary>Storm verdict for one player. A forming twister nearby gives a warning; a player within an active twister's radius is thrown and lifted.</summary>
    public HazardEffect EffectOn(PlayerProbe player)
    {
        HazardEffect hint = null;
        foreach (var (id, tx, _, age) in _active)
        {
            long dxMilli = player.XMilli - tx;
            // Twisters more than twice the radius away have no effect, not even a warning.
            if (Math.Abs(dxMilli) > _s.RadiusMilliTiles * 2) continue;
            bool forming = age < _s.TelegraphTicks;
            if (forming)
            {
                // A warning is kept only if no active twister has hit the player; a later hit
                // replaces it.
                hint ??= new HazardEffect(player.Id, "tornado", 0, 0, 0, true);
                continue;
            }
            if (Math.Abs(dxMilli) > _s.RadiusMilliTiles) continue;
            // A player at the exact centre is thrown toward positive X; the last active twister in
            // range decides the verdict.
            int side = dxMilli == 0 ? 1 : Math.Sign(dxMilli);
            hint = new HazardEffect(player.Id, "tornado", _s.DamagePerSecond, side * _s.ThrowMilliTilesPerTick, -_s.LiftMilliTilesPerTick, false);
        }

        return hint;
    }
}
