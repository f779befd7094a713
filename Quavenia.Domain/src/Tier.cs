namespace Quavenia.Domain;

/// <summary>Canonical integer baselines per tier.</summary>
public sealed record TierBaseline(
    int WeaponDamage,
    int BodyDefence,
    int StaffPower,
    int PickaxePower);

/// <summary>Immutable tier definition.</summary>
public sealed record TierDefinition(
    int Tier,
    string Name,
    string WeaponPrefix,
    string ArmourPrefix,
    string RobePrefix,
    string ToolPrefix,
    int RequirementLevel,
    TierBaseline Baseline);
