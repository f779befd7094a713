namespace Quavenia.Domain;

/// <summary>The volume of each music cue in permille (0 silent, 1000 full).</summary>
public readonly record struct MusicMix(int Exploration, int Combat, int Boss);
