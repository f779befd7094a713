using System;
using System.Collections.Generic;
using System.Linq;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>Pure model + layout of the discipline panel (design 089), kept free of Godot nodes so
/// the layout maths is unit-testable.</summary>
public sealed class DisciplinePanelModel
{
    /// <summary>A focused ~1-hour session: bars give meaning to durable experience (design 089.14).</summary>
    public const int TargetExperiencePerHour = 3600;

    public DisciplineStateMessage? State { get; private set; }

    public void Update(DisciplineStateMessage state) => State = state;

    public IReadOnlyList<DisciplineRow> Rows()
        => State?.Disciplines.Select(d =>
        {
            var mastered = d.ForNextLevel == 0;
            // Remaining experience at 3600 per hour, rounded up: 1000 short gives 17 min.
            var minutes = d.ForNextLevel == 0 ? 0 : (int)Math.Ceiling((d.ForNextLevel - d.IntoLevel) * 60.0 / TargetExperiencePerHour);
            return new DisciplineRow(
                ItemTooltip.Titled(d.Discipline),
                d.Level,
                d.IntoLevel,
                d.ForNextLevel,
                mastered ? 1 : d.ForNextLevel == 0 ? 0 : (double)d.IntoLevel / d.ForNextLevel,
                mastered,
                mastered ? "Maximum level" : $"{d.IntoLevel} / {d.ForNextLevel} to level {d.Level + 1} (about {(minutes >= 90 ? $"{minutes / 60.0:0.#} h" : $"{minutes} min")} of focused play)");
        }).ToArray() ?? Array.Empty<DisciplineRow>();

    /// <summary>
    /// An unknown discipline, or no state yet, reads as level 1.
    /// </summary>
    public int LevelOf(string discipline) => State?.Disciplines.FirstOrDefault(d => d.Discipline == discipline)?.Level ?? 1;
}
