/*
 * Immutable settings record holding a per-grant maximum and four per-thousand rates, with no
 * validation.
 */
namespace Quavenia.Domain;

public sealed record ExperienceEventSettings(
    long MaximumPerGrant,
    int DamagePerThousand,
    int HealingPerThousand,
    int MitigatedPerThousand,
    int ObjectiveTickPerThousand);
