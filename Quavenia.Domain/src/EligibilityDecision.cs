namespace Quavenia.Domain;

/// <summary>Whether a participant earned an encounter reward, and by which path ("none" when not).</summary>
public sealed record EligibilityDecision(bool Eligible, string Category);
