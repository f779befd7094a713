/*
 * Immutable record of three permille settings, with no defaults or validation.
 */
namespace Quavenia.Domain;

public sealed record ProficiencySettings(
    int UntrainedPermille,
    int MasteryPermillePerLevel,
    int MasteryCapPermille);
