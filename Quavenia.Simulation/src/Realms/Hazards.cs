using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.Simulation.Realms;

/// <summary>
/// Tunables for the environmental hazards, read from `hazards.v1.json`.
/// This type validates them (the malformed-content failure mode) so a
/// realm is never run on out-of-range numbers.
///
/// Every value is an integer — ticks, milli-tiles, lobes per second;
/// the wire and the simulation never see a fraction.
/// </summary>
public sealed record HazardSettings
{
    /// <summary>The highest schema version this build understands.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. Disallowing unmapped members makes a
    /// misspelled key throw instead of leaving its field at zero, and Serialize reuses these
    /// options so its output parses back here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 6,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>Content schema revision, exactly 1.</summary>
    public int SchemaVersion { get; init; }

    /// <summary>Monotonic content revision.</summary>
    public int ContentVersion { get; init; }

    /// <summary>Simulation tick rate the timing fields are authored against.</summary>
    public int TicksPerSecond { get; init; }

    /// <summary>The per-tick hazard work budget.</summary>
    public required HazardBudget Budget { get; init; }

    /// <summary>Flood settings.</summary>
    public required RisingHazardSettings Flood { get; init; }

    /// <summary>Molten-ground settings.</summary>
    public required RisingHazardSettings Molten { get; init; }

    /// <summary>Environmental tornado settings.</summary>
    public required TornadoSettings Tornado { get; init; }

    /// <summary>The bundled default, visibly named compatibility fallback for tests and previews.</summary>
    public static HazardSettings LoadDefault()
    {
        using Stream stream = typeof(HazardSettings).Assembly
            .GetManifestResourceStream("Quavenia.Simulation.hazards.v1.json")
            ?? throw new InvalidOperationException("Embedded hazards.v1.json is missing.");
        using StreamReader reader = new(stream);
        // The bundled file goes through the same validation, so bad defaults throw here.
        return Deserialize(reader.ReadToEnd());
    }

    /// <summary>Parses and fully validates a settings block.</summary>
    public static HazardSettings Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The cap counts UTF-16 chars (16,384) and is checked before parsing, so oversized content
        // is never handed to the parser.
        if (json.Length > 16 * 1024)
        {
            throw new JsonException("Hazard content is too large.");
        }

        // The literal `null` deserializes to null rather than throwing, hence the explicit check;
        // a missing required member throws from the parser itself.
        HazardSettings settings = JsonSerializer.Deserialize<HazardSettings>(json, JsonOptions)
            ?? throw new JsonException("Hazard content cannot be null.");
        return settings.Validate();
    }

    /// <summary>Serializes back to the canonical JSON document.</summary>
    public string Serialize() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Checks that every value is inside its sane range and schema; throws otherwise.</summary>
    public HazardSettings Validate()
    {
        // An exact match is required: version 0 (also what an omitted field deserializes to) and
        // any newer version are both rejected.
        if (SchemaVersion != SupportedSchemaVersion || ContentVersion < 1
            || TicksPerSecond is < 10 or > 120)
        {
            throw new JsonException("Hazard version or tick rate is invalid.");
        }

        if (Budget.MaxSimultaneousPerPlayer is < 1 or > 5
            || Budget.MinimumTelegraphTicks is < 15 or > 600
            || Budget.TickBudgetMicroseconds is < 10 or > 5000
            || Budget.BytesPerTickBudget is < 16 or > 4096
            || Budget.MaxPlayers is < 1 or > 100)
        {
            throw new JsonException("Hazard budget is out of range (a telegraph is never shorter than 15 ticks).");
        }

        // Flood and molten share one set of rules; the name only labels the error message.
        foreach ((string name, RisingHazardSettings hazard) in new[] { ("flood", Flood), ("molten", Molten) })
        {
            if (hazard.CalmMinTicks < 1 || hazard.CalmMaxTicks < hazard.CalmMinTicks
                || hazard.RiseTicks < 1 || hazard.PeakTicks < 1 || hazard.DrainTicks < 1
                || hazard.PeakHeightMilliTiles is < 1000 or > 60000
                || hazard.GraceTicks < 0 || hazard.DamagePerSecond is < 0 or > 100)
            {
                throw new JsonException(name + " settings are out of range.");
            }

            // Runs only after the budget check has passed, so every telegraph is at least 15
            // ticks; at 60 ticks per second that is a quarter second of warning.
            if (hazard.TelegraphTicks < Budget.MinimumTelegraphTicks)
            {
                throw new JsonException(name + " telegraph is shorter than the budget minimum.");
            }
        }

        // Pool limits are enforced for molten only; widths are whole tiles, 5 to 200.
        if (Molten.Pools is < 1 or > 8 || Molten.PoolMinWidthTiles < 5
            || Molten.PoolMaxWidthTiles < Molten.PoolMinWidthTiles || Molten.PoolMaxWidthTiles > 200)
        {
            throw new JsonException("Molten pools are invalid.");
        }

        TornadoSettings tornado = Tornado;
        // A tornado must be at least as tall as its radius, and MaxX must exceed MinX so the spawn
        // span is never empty.
        if (tornado.MaxActive is < 1 or > 8 || tornado.SpawnMinTicks < 1
            || tornado.SpawnMaxTicks < tornado.SpawnMinTicks || tornado.LifeTicks < 1
            || tornado.RadiusMilliTiles is < 1000 or > 20000
            || tornado.HeightMilliTiles < tornado.RadiusMilliTiles
            || tornado.SpeedMilliTilesPerTick < 0 || tornado.LiftMilliTilesPerTick < 0
            || tornado.ThrowMilliTilesPerTick < 0 || tornado.DamagePerSecond is < 0 or > 100
            || tornado.MaxX <= tornado.MinX)
        {
            throw new JsonException("Tornado settings are out of range.");
        }

        if (tornado.TelegraphTicks < Budget.MinimumTelegraphTicks)
        {
            throw new JsonException("Tornado telegraph is shorter than the budget minimum.");
        }

        // Returning this lets Deserialize validate and return in one expression.
        return this;
    }
}

/// <summary>The per-tick hazard work budget; a telegraph never runs shorter than its minimum.</summary>
/// <param name="MaxSimultaneousPerPlayer">Hazards that may act on one player at once.</param>
/// <param name="MinimumTelegraphTicks">The shortest warning any hazard may give.</param>
/// <param name="TickBudgetMicroseconds">Hazard work allowed per server tick.</param>
/// <param name="BytesPerTickBudget">Snapshot bytes allowed per tick.</param>
/// <param name="MaxPlayers">Players one realm's hazards are sized for.</param>
public sealed record HazardBudget(int MaxSimultaneousPerPlayer, int MinimumTelegraphTicks, int TickBudgetMicroseconds, int BytesPerTickBudget, int MaxPlayers);

/// <summary>
/// A rising plane's cycle (flood or molten surface): a calm of a drawn length, a telegraph, the rise,
/// the peak and the drain. The pool fields are read for the molten surface only.
/// </summary>
public sealed record RisingHazardSettings(
    int CalmMinTicks, int CalmMaxTicks, int TelegraphTicks, int RiseTicks, int PeakTicks, int DrainTicks,
    int PeakHeightMilliTiles, int GraceTicks, int DamagePerSecond,
    int Pools = 0, int PoolMinWidthTiles = 0, int PoolMaxWidthTiles = 0);

/// <summary>
/// The tornado field: spawn cadence and cap, each twister's telegraph, life, size, speed and push.
/// MinX and MaxX bound the lane in tiles; a realm replaces them with its own span.
/// </summary>
public sealed record TornadoSettings(
    int MaxActive, int SpawnMinTicks, int SpawnMaxTicks, int TelegraphTicks, int LifeTicks,
    int RadiusMilliTiles, int HeightMilliTiles, int SpeedMilliTilesPerTick, int LiftMilliTilesPerTick,
    int ThrowMilliTilesPerTick, int DamagePerSecond, long MinX, long MaxX);

/// <summary>
/// One observed hazard outcome for a player. This record moves
/// nothing itself.
/// </summary>
/// <param name="PlayerId">The affected player.</param>
/// <param name="Hazard">`flood`, `molten`, or `tornado`.</param>
/// <param name="DamagePerSecond">Lethal damage rate; zero for a warning-only effect.</param>
/// <param name="VelocityX">Integer wind x (milli-tiles per tick).</param>
/// <param name="VelocityY">Integer wind y.</param>
/// <param name="Warning">Telegraph-only; no immediate lethal damage.</param>
public sealed record HazardEffect(string PlayerId, string Hazard, int DamagePerSecond, int VelocityX, int VelocityY, bool Warning);

/// <summary>The point probed for a player.</summary>
/// <param name="Id">Stable player id.</param>
/// <param name="XMilli">World x in milli-tiles.</param>
/// <param name="YMilli">World y in milli-tiles.</param>
public readonly record struct PlayerProbe(string Id, long XMilli, long YMilli);

/// <summary>A molten pool's extent.</summary>
/// <param name="MinXMilli">Horizontal start.</param>
/// <param name="MaxXMilli">Horizontal end.</param>
/// <param name="FloorYMilli">Resting height.</param>
public sealed record LavaPool(long MinXMilli, long MaxXMilli, long FloorYMilli);
