/*
 * Holds the integer movement tuning values, converts their millisecond durations into simulation
 * ticks, and loads or saves them as JSON. Both Deserialize and Serialize call Validate, so
 * settings that pass through either one have been checked against fixed ranges. Validate returns
 * the same instance, which lets Deserialize and Default use it inline. The tick properties are
 * computed on each read and are left out of the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.Simulation;

/// <summary>
/// Integer tuning values for movement simulation.
/// </summary>
public sealed record MovementSettings
{
    public int Version { get; init; }

    public int SimulationHz { get; init; }

    public int SnapshotHz { get; init; }

    public int RunSpeedPixelsPerSecond { get; init; }

    public int GroundAccelerationPixelsPerSecondSquared { get; init; }

    public int GroundDecelerationPixelsPerSecondSquared { get; init; }

    public int AirControlPercent { get; init; }

    public int GravityPixelsPerSecondSquared { get; init; }

    public int JumpVelocityPixelsPerSecond { get; init; }

    /// <summary>
    /// When JSON omits this property it stays at 50. Other omitted properties become 0, and
    /// Validate rejects that for Version and for most other fields.
    /// </summary>
    public int JumpReleaseVelocityPercent { get; init; } = 50;

    public int MaximumFallSpeedPixelsPerSecond { get; init; }

    public int CoyoteTimeMilliseconds { get; init; }

    public int JumpBufferMilliseconds { get; init; }

    public int InputTimeoutMilliseconds { get; init; }

    public int ColliderWidthPixels { get; init; }

    public int ColliderHeightPixels { get; init; }

    public int SpawnXPixels { get; init; }

    public int SpawnYPixels { get; init; }

    public int MaximumSequenceLead { get; init; }

    public int MaximumPendingInputs { get; init; }

    public int MaximumCommandsPerSecond { get; init; }

    public int MaximumCommandBurst { get; init; }

    /// <summary>
    /// Derived from CoyoteTimeMilliseconds and SimulationHz on each read. With the defaults, 100 ms
    /// at 30 Hz gives 3 ticks.
    /// </summary>
    [JsonIgnore]
    public int CoyoteTimeTicks =>
        MillisecondsToTicks(CoyoteTimeMilliseconds, SimulationHz);

    [JsonIgnore]
    public int JumpBufferTicks =>
        MillisecondsToTicks(JumpBufferMilliseconds, SimulationHz);

    /// <summary>
    /// The floor of 1 means a zero result from MillisecondsToTicks still yields a one-tick timeout.
    /// </summary>
    [JsonIgnore]
    public int InputTimeoutTicks =>
        Math.Max(1, MillisecondsToTicks(InputTimeoutMilliseconds, SimulationHz));

    /// <summary>
    /// Version is checked first and gets its own exception. Every other bad value raises one shared
    /// ArgumentException, which does not name the field.
    /// </summary>
    public MovementSettings Validate()
    {
        if (Version is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Version),
                "Only movement configuration versions 1 and 2 are supported.");
        }

        // Jump velocity must be negative, from -2000 to -1, while gravity and fall speed are
        // positive. SnapshotHz may not exceed SimulationHz.
        if (SimulationHz is < 10 or > 120 ||
            SnapshotHz < 1 ||
            SnapshotHz > SimulationHz ||
            RunSpeedPixelsPerSecond is < 1 or > 1000 ||
            GroundAccelerationPixelsPerSecondSquared is < 1 or > 50000 ||
            GroundDecelerationPixelsPerSecondSquared is < 1 or > 50000 ||
            AirControlPercent is < 0 or > 100 ||
            GravityPixelsPerSecondSquared is < 1 or > 50000 ||
            JumpVelocityPixelsPerSecond is < -2000 or >= 0 ||
            JumpReleaseVelocityPercent is < 0 or > 100 ||
            MaximumFallSpeedPixelsPerSecond is < 1 or > 5000 ||
            CoyoteTimeMilliseconds is < 0 or > 500 ||
            JumpBufferMilliseconds is < 0 or > 500 ||
            InputTimeoutMilliseconds is < 50 or > 5000 ||
            ColliderWidthPixels is < 1 or > 256 ||
            ColliderHeightPixels is < 1 or > 256 ||
            SpawnXPixels is < -100000 or > 100000 ||
            SpawnYPixels is < -100000 or > 100000 ||
            MaximumSequenceLead is < 1 or > 1024 ||
            MaximumPendingInputs is < 1 or > 64 ||
            MaximumCommandsPerSecond is < 10 or > 1000 ||
            MaximumCommandBurst is < 1 or > 128)
        {
            throw new ArgumentException(
                "Movement settings contain a value outside its supported range.",
                nameof(MovementSettings));
        }

        return this;
    }

    public static MovementSettings Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The size limit is measured in UTF-8 bytes, not in characters, and is checked before any
        // parsing.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 4096)
        {
            throw new JsonException("Movement configuration exceeds 4096 bytes.");
        }

        // Web defaults give camelCase names and case-insensitive matching. Unknown properties and
        // nesting deeper than 8 raise JsonException.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            MaxDepth = 8,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };

        // A JSON literal null deserializes to null and is turned into a JsonException.
        var settings = JsonSerializer.Deserialize<MovementSettings>(json, options)
            ?? throw new JsonException("Movement configuration cannot be null.");
        return settings.Validate();
    }

    public string Serialize()
    {
        // Invalid settings throw here, before any JSON is produced.
        Validate();
        return JsonSerializer.Serialize(this, new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            MaxDepth = 8
        });
    }

    private static int MillisecondsToTicks(int milliseconds, int simulationHz)
    {
        if (milliseconds == 0)
        {
            return 0;
        }

        // Rounds up: 250 ms at 30 Hz is 7500 + 999 = 8499, and 8499 / 1000 = 8 ticks. checked
        // turns overflow into an OverflowException.
        return checked(milliseconds * simulationHz + 999) / 1000;
    }

    /// <summary>
    /// Validate runs during static initialization, so out-of-range defaults would fail the first
    /// use of the type.
    /// </summary>
    public static MovementSettings Default { get; } = new MovementSettings()
    {
        Version = 2,
        SimulationHz = 30,
        SnapshotHz = 20,
        RunSpeedPixelsPerSecond = 160,
        GroundAccelerationPixelsPerSecondSquared = 1600,
        GroundDecelerationPixelsPerSecondSquared = 1800,
        AirControlPercent = 80,
        GravityPixelsPerSecondSquared = 800,
        JumpVelocityPixelsPerSecond = -320,
        JumpReleaseVelocityPercent = 50,
        MaximumFallSpeedPixelsPerSecond = 650,
        CoyoteTimeMilliseconds = 100,
        JumpBufferMilliseconds = 100,
        InputTimeoutMilliseconds = 250,
        ColliderWidthPixels = 12,
        ColliderHeightPixels = 28,
        SpawnXPixels = 0,
        SpawnYPixels = -14,
        MaximumSequenceLead = 32,
        MaximumPendingInputs = 32,
        MaximumCommandsPerSecond = 90,
        MaximumCommandBurst = 16
    }.Validate();
}
