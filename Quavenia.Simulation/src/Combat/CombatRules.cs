namespace Quavenia.Simulation.Combat;

/// <summary>The default combat settings, loaded once: the numbers a client holds the server's combat to.</summary>
public static class CombatRules
{
    private static readonly CombatSettings Settings = CombatSettings.LoadDefault();

    public static StaminaSettings Stamina => Settings.Stamina;
    public static DodgeSettings Dodge => Settings.Dodge;
    public static WeaponCombatSettings Weapon => Settings.Weapon;
    public static PlayerVitalsSettings Player => Settings.Player;
    public static CaveGoblinSettings CaveGoblin => Settings.CaveGoblin;
}
