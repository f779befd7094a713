namespace Quavenia.Domain;

/// <summary>
/// Where players land when a realm is wiped, given both in micro-pixels and in tiles.
/// </summary>
public sealed record WipeRelocation(
    string RegionId,
    long XMicroPixels, long YMicroPixels,
    long TileX, long TileY);

/// <summary>
/// One beat of the Doomsday clock.
/// </summary>
public sealed record DoomsdayBeat(
    DoomsdayState State,
    string Sky,
    string MusicCue,
    bool   Urgent,
    string Headline);

/// <summary>
/// A gateway's visual language. Colour + shape must state the destination's role,
/// so nobody walks through a doorway they cannot read.
/// </summary>
public sealed record RealmGatewayStyle(
    string Colour, string ColourName, string Shape, string Meaning);

/// <summary>One rung on the realm ladder.</summary>
public sealed record RealmDefinition(
    string          Id,
    string          Name,
    string          Role,
    string          Region,
    bool            Resettable,
    int             GeneratorVersion,
    int             Tier,
    string          Twist,
    RealmGatewayStyle Gateway,
    string          Blurb)
{
    /// <summary>
    /// Role values. IsCombat compares with exact, case-sensitive equality, so "Combat" does not
    /// count as combat.
    /// </summary>
    public const string Hub    = "hub";
    public const string Home   = "home";
    public const string Combat = "combat";
    public const string Arena  = "arena";

    /// <summary>
    /// Computed from Role on every read, so it is left out of serialized JSON; stored data carries
    /// only Role.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] // derived
    public bool IsCombat => Role == Combat;
}

/// <summary>The clock's shape.</summary>
public sealed record CycleRules(string Epoch, int Days, int DoomsdayDay);
