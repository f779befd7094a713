using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>One mine enemy's run-local state: identity, health, its own threat table, and where it sits.</summary>
public sealed class MineEnemy
{
    /// <summary>Creates one mine enemy with its health full and its next-attack tick at zero.</summary>
    /// <param name="id">The enemy's content identity, for example "MINE_ENEMY_3".</param>
    /// <param name="health">Its maximum (and starting) health.</param>
    /// <param name="table">Its own threat table; it has never landed a hit yet.</param>
    /// <param name="center">Where it stands at half assembly.</param>
    public MineEnemy(string id, int health, ThreatTable table, FixedVector2 center)
    {
        Id = id;
        // Health starts equal to the maximum. A health of zero or less makes the enemy dead from
        // creation, since Alive needs Health above zero.
        MaximumHealth = health;
        Health = health;
        Table = table;
        Center = center;
    }

    /// <summary>This enemy's content identity.</summary>
    public string Id { get; }

    /// <summary>Its starting and maximum health.</summary>
    public int MaximumHealth { get; }

    /// <summary>Its current health; zero means dead.</summary>
    public int Health { get; internal set; }

    /// <summary>Who has hurt this enemy, and for how much, in hit order.</summary>
    public ThreatTable Table { get; }

    /// <summary>Where this enemy stands; half assembly, moved only by a carry shove.</summary>
    public FixedVector2 Center { get; private set; }

    /// <summary>Moves the enemy sideways by a carry shove, clamped to the chamber's interior.</summary>
    internal void Displace(long deltaMicro, long minMicro, long maxMicro)
    {
        // Only X moves; Y is carried over unchanged. Math.Clamp throws if minMicro exceeds
        // maxMicro. For example, X 1000 shoved by 500 with a max of 1200 lands at 1200.
        Center = new FixedVector2(
            System.Math.Clamp(Center.XMicroPixels + deltaMicro, minMicro, maxMicro),
            Center.YMicroPixels);
    }

    /// <summary>The scripted tick at which this enemy next loads and releases its one throw.</summary>
    public long NextAttackTick { get; internal set; }

    /// <summary>True while health remains.</summary>
    public bool Alive => Health > 0;
}
