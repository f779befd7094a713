namespace Quavenia.Domain;

/// <summary>Soft-cap rate settings.</summary>
public sealed record SoftCapSettings(long FullRatePerHour, int DecayPercent);
