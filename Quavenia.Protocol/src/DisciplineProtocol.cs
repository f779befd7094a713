/*
 * Defines immutable discipline messages in which validation lives only in the
 * DisciplineStateMessage constructor, so a state deserialized through its JsonConstructor is
 * checked before any property is set, while the level records it holds are checked only as part of
 * that list.
 */
using System.Text.Json.Serialization;
namespace Quavenia.Protocol;

// Read-only view of the caller's three discipline tracks and the curve
// version that governs their thresholds: no operation id, no replay marker.
public sealed record DisciplineLevelMessage(
    string Discipline,
    long Experience,
    int Level,
    long IntoLevel,
    long ForNextLevel);

public sealed record DisciplineStateMessage
{
    [JsonConstructor]
    public DisciplineStateMessage(
        ProtocolVersion protocolVersion,
        int curveVersion,
        IReadOnlyList<DisciplineLevelMessage> disciplines)
    {
        CharacterProtocol.Require(protocolVersion);
        // Requires exactly three entries with distinct names: a list naming the same discipline
        // twice yields two distinct names and throws. Level must be 1 to 1000, and the other
        // numbers only need to be non-negative, so IntoLevel is not compared with ForNextLevel.
        if (curveVersion < 1
            || disciplines is null
            || disciplines.Count != 3
            || disciplines.Select(d => d.Discipline).Distinct().Count() != 3
            || disciplines.Any(d =>
                !CharacterProtocol.IsId(d.Discipline)
                || d.Experience < 0
                || d.Level is < 1 or > 1000
                || d.IntoLevel < 0
                || d.ForNextLevel < 0))
            throw new ArgumentException("Discipline state fields are invalid.");
        ProtocolVersion = protocolVersion;
        CurveVersion = curveVersion;
        Disciplines = disciplines;
    }

    public ProtocolVersion ProtocolVersion { get; }

    public int CurveVersion { get; }

    public IReadOnlyList<DisciplineLevelMessage> Disciplines { get; }
}
