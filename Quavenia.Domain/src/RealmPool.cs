namespace Quavenia.Domain;

/// <summary>The conditions a combat realm draws from, and the modifiers it never rolls.</summary>
public sealed record RealmPool(IReadOnlyList<string> Conditions, IReadOnlyList<string> ExcludedModifiers);
