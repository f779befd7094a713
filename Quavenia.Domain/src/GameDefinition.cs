/*
 * Declares two sealed positional records, which compare by value, not reference.
 */
namespace Quavenia.Domain;

public sealed record MaterialDefinition(string Id, string Name, string Kind, int Tier);

public sealed record MessagePolicy(int Burst, double PerSecond);
