using System.Text.Json;
using Quavenia.Domain;
using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation.Boss;

public sealed partial class BossCatalog
{
    /// <summary>
    /// One boss on its own: its identity and realm, its body, its targeting and immunities, every
    /// attack, the phases (highest band first, the first at full health), its stage and its drop table.
    /// </summary>
    private static void ValidateBoss(BossDefinition boss, DropCatalog drops, MobCatalog mobs, RealmCatalog realms)
    {
        var id = boss.Id;
        if (!IdPattern.IsMatch(id ?? "") || string.IsNullOrWhiteSpace(boss.Name) || boss.Name.Length > 40
            || boss.Description?.Length > 240 || boss.Kind is not ("mini" or "cataclysm"))
            throw new JsonException($"{id}: id, name or kind is invalid.");
        // Bosses live in combat realms only, like the mobs they summon.
        if (realms.Combat.All(r => r.Id != boss.Realm))
            throw new JsonException($"{id}: '{boss.Realm}' is not a combat realm.");
        if (boss.Health is < 1 or > 100000 || boss.HealthPerExtraPlayer is < 0 or > 100000
            || boss.RecommendedMin < 0 || boss.RecommendedMax < boss.RecommendedMin || boss.RecommendedMax > 10
            || boss.HalfWidthPixels is < 8 or > 200 || boss.HalfHeightPixels is < 8 or > 240
            || boss.RunSpeedPixelsPerSecond is < 0 or > 140 || boss.DetectRadiusPixels is < 0 or > 1000
            || boss.FighterXp is < 0 or > 5000 || boss.RespawnTicks < 0)
            throw new JsonException($"{id}: health, size, speed, sight, experience or respawn is out of range.");
        if (!TargetingRules.Contains(boss.Targeting)
            || boss.Immunities is null || boss.Immunities.Any(c => !CrowdControls.Contains(c)) || boss.Immunities.Distinct().Count() != boss.Immunities.Count)
            throw new JsonException($"{id}: targeting or immunities are invalid.");

        if (boss.Attacks is not { Count: >= 1 and <= 12 } || boss.Attacks.Select(a => a.Id).Distinct().Count() != boss.Attacks.Count)
            throw new JsonException($"{id}: attacks are missing or repeat an id.");
        foreach (var attack in boss.Attacks)
            ValidateAttack(id!, attack);

        // PhaseAt takes the last phase whose band holds the health, so the bands fall strictly and
        // the first starts at full health; otherwise a healthy boss has no phase.
        if (boss.Phases is not { Count: >= 1 and <= 4 } || boss.Phases.Select(p => p.Id).Distinct().Count() != boss.Phases.Count
            || boss.Phases[0].FromHealthPercent != 100
            || boss.Phases.Zip(boss.Phases.Skip(1)).Any(pair => pair.Second.FromHealthPercent is < 1 || pair.Second.FromHealthPercent >= pair.First.FromHealthPercent))
            throw new JsonException($"{id}: phases must start at 100 percent and fall strictly, with unique ids.");
        foreach (var phase in boss.Phases)
        {
            var where = $"{id}/{phase.Id}";
            if (!IdPattern.IsMatch(phase.Id ?? "") || phase.Attacks is not { Count: >= 1 } || phase.Attacks.Any(a => boss.Attacks.All(x => x.Id != a)))
                throw new JsonException($"{where}: id is invalid or attacks are missing or unknown.");
            if (phase.GapTicks is < 0 or > 300 || phase.DamagePercent is < 50 or > 150
                || boss.Attacks.Where(a => phase.Attacks.Contains(a.Id)).Any(a => (int)Math.Ceiling(a.Damage * phase.DamagePercent / 100.0) > 60))
                throw new JsonException($"{where}: gap or damage percent is out of range.");
            if (phase.Summon is { } summon)
            {
                // Adds are ordinary families; an elite never comes as an add.
                var family = mobs.Realms.SelectMany(r => r.Families).FirstOrDefault(f => f.Id == summon.Family)
                             ?? throw new JsonException($"{where}: unknown add family '{summon.Family}'.");
                if (family.IsElite || summon.Count is < 1 or > 6 || summon.EveryTicks is < 300 or > 6000
                    || summon.MaximumAlive is < 1 or > 12 || summon.MaximumAlive < summon.Count)
                    throw new JsonException($"{where}: the add wave is out of range.");
            }
        }

        if (boss.Stage is null || !IdPattern.IsMatch(boss.Stage.Sky ?? "") || boss.Stage.CameraZoomPercent is < 60 or > 100
            || boss.Stage.SectionCount is < 1 or > 24)
            throw new JsonException($"{id}: stage is out of range.");
        // A mini boss drops from a miniboss table, a Cataclysm boss from a boss table.
        var table = drops.Find(boss.DropTable ?? "") ?? throw new JsonException($"{id}: unknown drop table '{boss.DropTable}'.");
        if (table.Class != (boss.IsCataclysm ? "boss" : "miniboss"))
            throw new JsonException($"{id}: drop table class '{table.Class}' does not fit a {boss.Kind} boss.");
    }
}
