using System;
using System.Linq;
using Quavenia.Simulation;

namespace Quavenia.Client;

/// <summary>
/// One discipline's level and progress, snapshotted for the inspection drawer.
///
/// The value type keeps UI formatting away from live simulation mutation.
/// </summary>
public sealed record DisciplineRow(
    string Discipline,
    int Level,
    long IntoLevel,
    long ForNextLevel,
    double Fraction,
    bool AtMaximum,
    string Progress);
