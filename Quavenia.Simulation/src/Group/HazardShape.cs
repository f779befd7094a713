using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>
/// The geometry of one attack's reach. The three kinds mirror the arena boss's
/// shapes, kept apart because a dodge is a <em>position</em> test:
/// </summary>
/// <remarks>
/// <para>
/// <b><see cref="HazardKind.Circle"/></b> centres on a point — an AoE burst.
/// </para>
/// <para>
/// <b><see cref="HazardKind.Arc"/></b> centres on the caster's body (their
/// pixel), faces them left or right, and reaches <see cref="ReachPixels"/>
/// ahead of them. This is the melee shape — and the one a backwards step really
/// answers, since it turns the caster away from where the hit is going.
/// </para>
/// <para>
/// <b><see cref="HazardKind.Rectangle"/></b> is a line: <see cref="ReachPixels"/>
/// long, two <see cref="HalfHeightPixels"/> tall, no thicker than that. The
/// caster's front foot is its origin.
/// </para>
/// <para>
/// All three are <em>plan position plus offset</em>: the telegraph and the
/// strike are facing-dependent from their own frame. Circles ignore facing
/// (radially symmetric), which is true of every AoE burst.
/// </para>
/// </remarks>
public sealed record HazardShape(
    HazardKind Kind,
    FixedVector2 Center,
    int RadiusPixels,
    int ReachPixels,
    int HalfHeightPixels,
    int Facing);
