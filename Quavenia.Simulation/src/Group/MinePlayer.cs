using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>
/// One player in the mine, re-run. The same posture shape the player round
/// carries — a feet point, an airborne flag, a role.
/// <para>
/// <see cref="Health"/> is mutable because the player can be hurt during the
/// match; <see cref="MaximumHealth"/> keeps the starting value.
/// </para>
/// </summary>
public sealed class MinePlayer
{
    /// <summary>
    /// The given health sets both the maximum and the current value, so every player starts at full
    /// health and connected.
    /// </summary>
    public MinePlayer(string id, CombatRole role, int health, FixedVector2 spawn)
    {
        Id = id;
        Role = role;
        MaximumHealth = health;
        Health = health;
        Center = spawn;
        Connected = true;
    }

    public string Id { get; }

    public CombatRole Role { get; }

    /// <summary>
    /// Has no setter, so it keeps the starting health even as Health drops.
    /// </summary>
    public int MaximumHealth { get; }

    /// <summary>Once it is zero or below the player is no longer alive.</summary>
    public int Health { get; set; }

    public FixedVector2 Center { get; set; }

    public bool Airborne { get; set; }

    /// <summary>
    /// True from creation; set to false once the player's session is no longer
    /// connected. A disconnected player still stands in the world.
    /// </summary>
    public bool Connected { get; internal set; }

    /// <summary>True while <see cref="Health"/> is above zero.</summary>
    public bool Alive => Health > 0;
}
