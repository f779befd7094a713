namespace Quavenia.Domain;

/// <summary>How many calm days a week draws, both ends inclusive.</summary>
public sealed record CalmDayRange(int Minimum, int Maximum);
