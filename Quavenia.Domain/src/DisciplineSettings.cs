using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.Domain;

/// <summary>
/// The numbers that control how fast the disciplines climb.
/// </summary>
public sealed record DisciplineSettings
{
    public const int SupportedSchemaVersion = 1;

    private const int MaximumJsonBytes = 4096;

    /// <summary>
    /// Web defaults read and write camelCase names, which match the field names in the error
    /// messages. Disallow makes an unknown or misspelled property fail the load instead of being
    /// ignored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 6,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    private long[]? _table;
    private (int Level, double Hours, double Exponent, long PerHour) _tableKey;

    /// <summary>The schema version, which must be exactly 1 for now.</summary>
    public int SchemaVersion { get; init; }
    /// <summary>The curve version, 1 or higher.</summary>
    public int CurveVersion { get; init; }
    /// <summary>The maximum level, from 2 to 1000.</summary>
    public int MaximumLevel { get; init; }
    /// <summary>Hours of activity needed to reach the maximum level, from 1 to 100 000.</summary>
    public double HoursAtMaximum { get; init; }
    /// <summary>The exponent of the curve, from 1 to 5.</summary>
    public double Exponent { get; init; }
    /// <summary>Experience that one hour of ordinary in-world activity is worth, from 60 to 1 000 000.</summary>
    public long ExperiencePerHour { get; init; }
    /// <summary>How much leftover experience carries over into the next level, from 0 to 50 percent.</summary>
    public int SpilloverPercent { get; init; }
    /// <summary>Diminishing returns for people who play too much.</summary>
    public required SoftCapSettings SoftCap { get; init; }
    /// <summary>Weights for the different forms of contribution.</summary>
    public required ExperienceEventSettings Event { get; init; }
    /// <summary>How competence rises with practice.</summary>
    public required ProficiencySettings Proficiency { get; init; }
    /// <summary>How much fighting experience carries over when someone moves to a different side, from 0 to 10 000.</summary>
    public int FighterMigrationFactor { get; init; }

    /// <summary>
    /// Loads the default numbers embedded in the assembly as disciplines.v1.json.
    /// </summary>
    public static DisciplineSettings LoadDefault()
    {
        // The resource name is qualified by the namespace, and a missing resource throws rather
        // than returning null settings.
        using var stream = typeof(DisciplineSettings).Assembly
            .GetManifestResourceStream("Quavenia.Domain.disciplines.v1.json")
            ?? throw new InvalidOperationException("Embedded disciplines.v1.json is missing.");
        using var sr = new StreamReader(stream);
        return Deserialize(sr.ReadToEnd());
    }

    /// <summary>
    /// Reads a copy of the configuration and checks every value.
    /// </summary>
    public static DisciplineSettings Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The size is measured in UTF-8 bytes rather than characters, and it is checked before
        // parsing so oversized text builds no objects.
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw new JsonException($"Discipline configuration exceeds {MaximumJsonBytes} bytes.");
        var parsed = JsonSerializer.Deserialize<DisciplineSettings>(json, JsonOptions)
            ?? throw new JsonException("Discipline configuration cannot be null.");
        return parsed.Validate();
    }

    /// <summary>Writes this copy as JSON that can be read again.</summary>
    public string Serialize() => JsonSerializer.Serialize(Validate(), JsonOptions);

    /// <summary>
    /// Checks every value and builds the table of the lowest experience needed to reach each
    /// level. It must rise with every level, so a later level can never be cheaper.
    /// </summary>
    public DisciplineSettings Validate()
    {
        if (SchemaVersion != SupportedSchemaVersion)
            throw new JsonException($"Unsupported discipline schema {SchemaVersion}.");
        Require(CurveVersion >= 1, "curveVersion");
        Require(MaximumLevel is >= 2 and <= 1000, "maximumLevel");
        Require(HoursAtMaximum is >= 1 and <= 100_000 && !double.IsNaN(HoursAtMaximum), "hoursAtMaximum");
        Require(Exponent is >= 1 and <= 5 && !double.IsNaN(Exponent), "exponent");
        Require(ExperiencePerHour is >= 60 and <= 1_000_000, "experiencePerHour");
        Require(SpilloverPercent is >= 0 and <= 50, "spilloverPercent");
        Require(SoftCap.FullRatePerHour >= 1 && SoftCap.DecayPercent is >= 0 and <= 100, "softCap");
        Require(Event.MaximumPerGrant is >= 1 and <= 1_000_000, "event.maximumPerGrant");
        Require(Event.DamagePerThousand is >= 0 and <= 100_000
            && Event.HealingPerThousand is >= 0 and <= 100_000
            && Event.MitigatedPerThousand is >= 0 and <= 100_000
            && Event.ObjectiveTickPerThousand is >= 0 and <= 100_000, "event weights");
        Require(Proficiency.UntrainedPermille is >= 0 and < 1000
            && Proficiency.MasteryPermillePerLevel is >= 0 and <= 50
            && Proficiency.MasteryCapPermille is >= 0 and <= 500, "proficiency");
        Require(FighterMigrationFactor is >= 0 and <= 10_000, "fighterMigrationFactor");
        var table = BuildTable();
        // This relies on table[1] staying 0 from the array default, so table[2] must round to at
        // least 1. When HoursAtMaximum times ExperiencePerHour is small for the number of levels,
        // rounding can make two neighbouring levels cost the same. Those settings are rejected
        // here because the search in LevelFor needs strictly rising values.
        for (var i = 2; i <= MaximumLevel; i++)
            Require(table[i] > table[i - 1], "curve must strictly increase");
        return this;
    }

    private static void Require(bool ok, string field)
    {
        // Every failure is a JsonException, so callers of Deserialize handle bad syntax and bad
        // values as one exception type.
        if (!ok) throw new JsonException($"Discipline configuration field '{field}' is out of range.");
    }

    private long[] BuildTable()
    {
        var table = new long[MaximumLevel + 1];
        for (var level = 2; level <= MaximumLevel; level++)
        {
            // For example, with MaximumLevel 100, HoursAtMaximum 1000, Exponent 2 and
            // ExperiencePerHour 60, level 50 gives 0.5² × 1000 × 60 = 15 000 and level 100 gives
            // 60 000.
            var ratio = (double)level / MaximumLevel;
            // The ratio is at most 1, so the largest value is 100 000 hours × 1 000 000 = 1e11,
            // well within long.
            table[level] = (long)Math.Round(
                HoursAtMaximum * Math.Pow(ratio, Exponent) * ExperiencePerHour,
                MidpointRounding.AwayFromZero);
        }
        return table;
    }

    /// <summary>
    /// Built on first use. Validate builds its own separate table and does not fill this one.
    /// </summary>
    private long[] Table
    {
        get
        {
            // A with-expression copies the cached table, so it is rebuilt when the curve differs.
            var key = (MaximumLevel, HoursAtMaximum, Exponent, ExperiencePerHour);
            var table = _table;
            if (table is null || _tableKey != key)
            {
                table = BuildTable();
                _table = table;
                _tableKey = key;
            }
            return table;
        }
    }

    /// <summary>
    /// The smallest amount of experience needed to become <paramref name="level"/>.
    /// Level 1 always costs nothing.
    /// </summary>
    public long ExperienceToReach(int level)
    {
        if (level < 1 || level > MaximumLevel) throw new ArgumentOutOfRangeException(nameof(level));
        return Table[level];
    }

    /// <summary>Total experience needed to reach the top level, from the formula and settings.</summary>
    [JsonIgnore]
    public long ExperienceAtMaximum => Table[MaximumLevel];

    /// <summary>The highest level that <paramref name="experience"/> can buy (no L0).</summary>
    public int LevelFor(long experience)
    {
        if (experience < 0) throw new ArgumentOutOfRangeException(nameof(experience));
        // Starting at 1 means an experience of 0 returns level 1 and never 0.
        var lo = 1;
        var hi = MaximumLevel;
        while (lo < hi)
        {
            // Take the upper midpoint. Because the range can shrink by setting lo = mid, a lower
            // midpoint would loop forever once hi = lo + 1.
            var mid = lo + (hi - lo + 1) / 2;
            if (Table[mid] <= experience) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>Progress into the current level and the width of that level. The width is zero at the maximum level.</summary>
    public (long IntoLevel, long ForNextLevel) Progress(long experience)
    {
        var level = LevelFor(experience);
        // At the top level the width is 0, and IntoLevel keeps growing with any experience past
        // the last threshold.
        if (level >= MaximumLevel) return (experience - Table[level], 0);
        return (experience - Table[level], Table[level + 1] - Table[level]);
    }
}

/// <summary>One discipline in a snapshot, together with the level it buys for that player.</summary>
public sealed record DisciplineLevel(
    Discipline Discipline, long Experience, int Level, long IntoLevel, long ForNextLevel);

/// <summary>A player's disciplines at one moment.</summary>
public sealed record DisciplineSnapshot(
    Guid CharacterId, int CurveVersion, IReadOnlyList<DisciplineLevel> Disciplines)
{
    /// <summary>The level of one discipline by name.</summary>
    public DisciplineLevel Of(Discipline discipline) =>
        Disciplines.Single(d => d.Discipline == discipline);
}
