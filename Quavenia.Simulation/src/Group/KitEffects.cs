/*
 * Keeps timed, per-player combat state keyed by ordinal player id and drives it from two entry
 * points: Step, called once per tick, and ResolveHit, called when a hit lands. Step drops expired
 * auras and zones, reapplies their mitigation to players within horizontal range, pulses zone
 * heals and focus, and pays the deferred heal when a hold ends. ResolveHit passes a raw hit
 * through the encounter's mitigation ledger and gear defence, splits shares off to live vanguards,
 * and sends the rest to ApplyDamage. ApplyDamage goes through shields and then the lethal-save
 * chain: hold, then lifebloom, then Ironheart.
 */
using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>Onboarding kit capabilities layered over one run: vanguard ally redirects and auras,
/// zones, lifeblooms, Ironheart last-save, Perfect Form posture bonuses and the Unbreakable
/// capstone window. All state advances only inside <see cref="Step"/> / event handlers, so replay is exact.</summary>
public sealed class KitEffects
{
    /// <summary>
    /// A timed area around a horizontal point; while MitigationPercent is positive its members are
    /// mitigated every Step, and while PulseEveryTicks is positive they get heal and focus pulses.
    /// </summary>
    public sealed class Zone
    {
        public Zone(string kind, string owner, long center, int radius, long expires)
        { Kind = kind; Owner = owner; CenterMicro = center; RadiusPixels = radius; ExpiresTick = expires; }
        public string Kind { get; }
        public string Owner { get; }
        /// <summary>
        /// The centre is in micro-pixels but the radius is in whole pixels; Within scales the
        /// radius by one million before comparing.
        /// </summary>
        public long CenterMicro { get; }
        public int RadiusPixels { get; }
        public long ExpiresTick { get; }
        public int MitigationPercent { get; init; }
        public int HealPerPulse { get; init; }
        public int PulseEveryTicks { get; init; }
        public int FocusPerPulse { get; init; }
        /// <summary>
        /// The only mutable member; Step moves it forward after each pulse, and a zone left at zero
        /// pulses on its first Step at tick zero or later.
        /// </summary>
        public long NextPulseTick { get; set; }
    }

    private readonly BrokenMineEncounter _mine;
    private readonly AbilityCatalog _catalog;
    /// <summary>Ally -> (vanguard, percent, expiry).</summary>
    private readonly Dictionary<string, List<(string Vanguard, int Percent, long Expires)>> _redirects = new(StringComparer.Ordinal);
    /// <summary>
    /// AddAura removes a caster's earlier aura first, so there is at most one entry per caster.
    /// </summary>
    private readonly List<(string Caster, long CenterMicro, int Radius, int Percent, long Expires)> _auras = [];
    private readonly List<Zone> _zones = [];
    /// <summary>Player -> unbreakable capstone expiry.</summary>
    private readonly Dictionary<string, long> _unbreakable = new(StringComparer.Ordinal);
    /// <summary>Player -> (source, expiry) hold floor at one health.</summary>
    private readonly Dictionary<string, (string Source, long Expires)> _holds = new(StringComparer.Ordinal);
    /// <summary>
    /// The heal paid by Step when the matching hold in _holds runs out, and only if the player is
    /// still alive.
    /// </summary>
    private readonly Dictionary<string, (int Heal, long At)> _holdHeals = new(StringComparer.Ordinal);
    /// <summary>Player -> tick at which an Ironheart last-save is available again.</summary>
    private readonly Dictionary<string, long> _lethalSaveReady = new(StringComparer.Ordinal);
    /// <summary>Caster -> armed lifebloom (caster, holdTicks, heal).</summary>
    private readonly Dictionary<string, (string Caster, int HoldTicks, int Heal)> _lifebloomArmed = new(StringComparer.Ordinal);
    public const int GuardAuraSource = 1;
    /// <summary>Player -> (percent, expiry) outgoing damage buff.</summary>
    private readonly Dictionary<string, (int Percent, long Expires)> _damageBuff = new(StringComparer.Ordinal);
    /// <summary>Player -> dodge window expiry.</summary>
    private readonly Dictionary<string, long> _dodgeUntil = new(StringComparer.Ordinal);
    /// <summary>Player -> knockback immunity expiry.</summary>
    private readonly Dictionary<string, long> _knockImmuneUntil = new(StringComparer.Ordinal);
    /// <summary>Player -> (percent, expiry) movement penalty.</summary>
    private readonly Dictionary<string, (int Percent, long Expires)> _movePenalty = new(StringComparer.Ordinal);
    /// <summary>Player -> Perfect Form (movementCapBonus, weakPointCapBonus, expiry).</summary>
    private readonly Dictionary<string, (int Movement, int WeakPoint, long Expires)> _perfectForm = new(StringComparer.Ordinal);
    /// <summary>Status effects per player, kept off <see cref="MinePlayer"/>.</summary>
    private readonly Dictionary<string, List<HazardStatus>> _statuses = new(StringComparer.Ordinal);
    /// <summary>Selected six-slot loadout per player; equipped checks gate on membership here.</summary>
    private readonly Dictionary<string, HashSet<string>> _loadouts = new(StringComparer.Ordinal);

    /// <summary>
    /// Stamina and guard limits come from catalog.Resources, which is read once here.
    /// </summary>
    public KitEffects(BrokenMineEncounter mine, AbilityCatalog catalog, GroupCombatSettings settings)
    {
        _mine = mine;
        _catalog = catalog;
        AbilityResources resources = catalog.Resources;
        Stamina = new StaminaLedger(resources.StaminaMaximum, resources.StaminaRegenPerSecond, resources.StaminaRegenDelayTicks);
        Guard = new GuardLedger(resources.GuardMaximum, resources.GuardGainPercentOfDamage, resources.GuardDecayPerSecond, resources.GuardDecayDelayTicks);
        Settings = settings;
    }

    public GroupCombatSettings Settings { get; }

    public IReadOnlyList<Zone> Zones => _zones;

    /// <summary>
    /// Replaces the whole loadout; null slots are dropped and duplicate ids collapse into one
    /// entry.
    /// </summary>
    public void SetLoadout(string playerId, IEnumerable<string> slots)
        => _loadouts[playerId] = slots.Where(s => s is not null).Select(s => s!).ToHashSet(StringComparer.Ordinal);

    /// <summary>True when the player selected the ability into one of their six slots.</summary>
    public bool Equipped(string playerId, string abilityId)
        => _loadouts.TryGetValue(playerId, out HashSet<string>? slots) && slots.Contains(abilityId);

    public StaminaLedger Stamina { get; }
    public GuardLedger Guard { get; }

    /// <summary>
    /// Keeps the later of the stored and new expiry, so a shorter grant never cuts an open window
    /// short.
    /// </summary>
    public void GrantDodge(string player, long untilTick)
        => _dodgeUntil[player] = Math.Max(_dodgeUntil.GetValueOrDefault(player), untilTick);

    /// <summary>
    /// The expiry tick counts as dodging, unlike the other windows here: after GrantDodge(p, 10)
    /// the player dodges at tick 10 but not at 11. With no entry the -1 default means no dodge at
    /// tick zero.
    /// </summary>
    public bool IsDodging(string player, long tick)
        => tick <= _dodgeUntil.GetValueOrDefault(player, -1);

    /// <summary>
    /// Overwrites any earlier buff, so a weaker later grant replaces a stronger one.
    /// </summary>
    public void GrantDamageBuff(string player, int percent, long expires)
        => _damageBuff[player] = (percent, expires);

    /// <summary>
    /// The expiry is exclusive: a buff that expires at 10 applies through tick 9.
    /// </summary>
    public int DamageBuffPercent(string player, long tick)
        => _damageBuff.TryGetValue(player, out (int Percent, long Expires) b) && tick < b.Expires ? b.Percent : 0;

    public void SetMovePenalty(string player, int percent, long expires)
        => _movePenalty[player] = (percent, expires);

    public int MovePenaltyPercent(string player, long tick)
        => _movePenalty.TryGetValue(player, out (int Percent, long Expires) p) && tick < p.Expires ? p.Percent : 0;

    /// <summary>Grants knockback immunity until the given tick.</summary>
    public void GrantKnockImmunity(string player, long expires)
        => _knockImmuneUntil[player] = expires;

    /// <summary>True while the player cannot be knocked back.</summary>
    public bool KnockImmune(string player, long tick)
        => tick < _knockImmuneUntil.GetValueOrDefault(player);

    /// <summary>Grants the unbreakable window: capstone mitigation override and, optionally,
    /// knockback immunity for the same duration.</summary>
    public void ActivateUnbreakable(string player, int mitigationPercent, long expires, bool knockImmune)
    {
        // Overwrites any earlier window and hands the same expiry to the mitigation ledger's
        // capstone override.
        _unbreakable[player] = expires;
        _mine.Mitigation.CapstoneOverride(player, mitigationPercent, expires);
        if (knockImmune) GrantKnockImmunity(player, expires);
    }

    /// <summary>
    /// With no entry the default of zero makes this false for every tick of zero or more.
    /// </summary>
    public bool UnbreakableActive(string player, long tick)
        => tick < _unbreakable.GetValueOrDefault(player);

    /// <summary>Grants the movement/weak-point posture caps of Perfect Form.</summary>
    public void ActivatePerfectForm(string player, int movementCapBonus, int weakPointCapBonus, long expires)
        => _perfectForm[player] = (movementCapBonus, weakPointCapBonus, expires);

    /// <summary>(movementCapBonus, weakPointCapBonus) while the posture lasts.</summary>
    public (int Movement, int WeakPoint) PerfectForm(string player, long tick)
        => _perfectForm.TryGetValue(player, out (int Movement, int WeakPoint, long Expires) p) && tick < p.Expires
            ? (p.Movement, p.WeakPoint)
            : (0, 0);

    /// <summary>
    /// Keeps one entry per vanguard for each ally. Re-adding a vanguard replaces its percent and
    /// expiry and moves it to the end, and order matters because ResolveHit takes shares in list
    /// order.
    /// </summary>
    public void AddRedirect(string ally, string vanguard, int percent, long expires)
    {
        if (!_redirects.TryGetValue(ally, out List<(string Vanguard, int Percent, long Expires)>? list))
            _redirects[ally] = list = [];
        list.RemoveAll(r => r.Vanguard == vanguard);
        list.Add((vanguard, percent, expires));
    }

    public void AddAura(string caster, long centerMicro, int radius, int percent, long expires)
    {
        _auras.RemoveAll(a => a.Caster == caster);
        _auras.Add((caster, centerMicro, radius, percent, expires));
    }

    public Zone AddZone(Zone zone)
    {
        // Zones are not deduplicated. The same instance is returned so the caller can still set
        // NextPulseTick.
        _zones.Add(zone);
        return zone;
    }

    public void AddStatus(string player, string kind, long expires)
    {
        if (!_statuses.TryGetValue(player, out List<HazardStatus>? list))
            _statuses[player] = list = [];
        // Statuses are appended, so several of the same kind stack as separate entries.
        list.Add(new HazardStatus(kind, expires));
    }

    /// <summary>
    /// Filters to live statuses without pruning, and returns a new array.
    /// </summary>
    public IReadOnlyList<HazardStatus> StatusesOf(string player, long tick)
        => _statuses.TryGetValue(player, out List<HazardStatus>? list)
            ? list.Where(s => tick < s.ExpiresTick).ToArray() : [];

    /// <summary>Removes up to <paramref name="count"/> live statuses, oldest first.</summary>
    public int RemoveStatuses(string player, int count, long tick)
    {
        if (!_statuses.TryGetValue(player, out List<HazardStatus>? list)) return 0;
        // Expired statuses are pruned first so the count only uses up live ones. With three
        // statuses, one expired, and a count of 5, the method returns 2.
        list.RemoveAll(s => tick >= s.ExpiresTick);
        int removed = 0;
        while (removed < count && list.Count > 0)
        {
            list.RemoveAt(0);
            removed++;
        }
        return removed;
    }

    /// <summary>True while the caster's authored last-save is armed.</summary>
    public bool LifebloomArmed(string caster) => _lifebloomArmed.ContainsKey(caster);

    /// <summary>
    /// Keyed by caster, so re-arming replaces the earlier hold and heal.
    /// </summary>
    public void ArmLifebloom(string caster, int holdTicks, int heal)
        => _lifebloomArmed[caster] = (caster, holdTicks, heal);

    /// <summary>True while a source is holding the player at one health.</summary>
    public bool IsHeld(string player, long tick)
        => _holds.TryGetValue(player, out (string Source, long Expires) h) && tick < h.Expires;

    /// <summary>Expires auras and zones, pulses live zones/auras and ticks down holds/statuses.</summary>
    public void Step(long tick)
    {
        _auras.RemoveAll(a => tick >= a.Expires);
        foreach ((string Caster, long CenterMicro, int Radius, int Percent, long) aura in _auras)
        {
            // An aura works only while its caster is alive, connected and at exactly the X where
            // it was placed. Moving pauses it but does not remove it, so it resumes if the caster
            // returns to that spot before it expires.
            if (!_mine.Players.TryGetValue(aura.Caster, out MinePlayer? caster) || !caster.Alive || !caster.Connected
                || caster.Center.XMicroPixels != aura.CenterMicro) continue;
            // Mitigation is reapplied every Step with an expiry two ticks ahead, so it keeps being
            // refreshed while the aura lasts and stops soon after.
            foreach (MinePlayer member in _mine.Players.Values
                .Where(p => p.Alive && p.Connected && Within(p, aura.CenterMicro, aura.Radius)))
                _mine.Mitigation.Apply(member.Id, $"aura:{aura.Caster}", aura.Percent, tick + 2);
        }
        _zones.RemoveAll(z => tick >= z.ExpiresTick);
        foreach (Zone zone in _zones)
        {
            // Membership is taken once before the pulse, so heals given in this pass cannot change
            // who is in the zone.
            MinePlayer[] members = _mine.Players.Values
                .Where(p => p.Alive && p.Connected && Within(p, zone.CenterMicro, zone.RadiusPixels))
                .ToArray();
            if (zone.MitigationPercent > 0)
                foreach (MinePlayer p in members)
                    _mine.Mitigation.Apply(p.Id, $"zone:{zone.Owner}:{zone.Kind}", zone.MitigationPercent, tick + 2);
            // With PulseEveryTicks 30 and NextPulseTick 0, a Step at tick 100 pulses and sets the
            // next pulse to 130.
            if (zone.PulseEveryTicks > 0 && tick >= zone.NextPulseTick)
            {
                zone.NextPulseTick = tick + zone.PulseEveryTicks;
                foreach (MinePlayer p in members)
                {
                    // The zone owner is credited as the healer.
                    if (zone.HealPerPulse > 0) _mine.HealPlayer(zone.Owner, p.Id, zone.HealPerPulse, tick);
                    if (zone.FocusPerPulse > 0) _mine.GrantFocus(p.Id, zone.FocusPerPulse, tick);
                }
            }
        }
        // Iterates a copy because expired holds are removed inside the loop.
        foreach ((string player, (string source, long expires)) in _holds.ToArray())
        {
            if (tick < expires) continue;
            _holds.Remove(player);
            // The heal entry is removed even when the player is gone or dead; the heal is paid
            // only to a living target.
            if (_holdHeals.Remove(player, out (int Heal, long At) heal)
                && _mine.Players.TryGetValue(player, out MinePlayer? target) && target.Alive)
                _mine.HealPlayer(source, player, heal.Heal, tick);
        }
        // Lists that become empty stay in the dictionary.
        foreach (List<HazardStatus> list in _statuses.Values)
            list.RemoveAll(s => tick >= s.ExpiresTick);
    }

    /// <summary>
    /// Compares only the X axis, and the edge counts: a radius of 3 covers 3,000,000 micro-pixels
    /// either side.
    /// </summary>
    private static bool Within(MinePlayer p, long centerMicro, int radiusPixels)
        => Math.Abs(p.Center.XMicroPixels - centerMicro) <= radiusPixels * 1_000_000L;

    /// <summary>Mitigates then redirects a hit; returns player hp lost, redirected damage,
    /// shield absorption and the share the mitigation ledger guarded.</summary>
    public (int PlayerLost, int RedirectedLost, int Shielded, int GuardLost) ResolveHit(MinePlayer player, int raw, long tick)
    {
        int damage = _mine.Mitigation.Mitigate(player.Id, raw, tick);
        // The guarded share is what the mitigation ledger took, before the armour's defence: raw
        // 40 mitigated to 30 guards 10.
        int guarded = raw <= 0 ? 0 : raw - damage;
        // A non-positive raw hit deals nothing; otherwise defence can never lower damage below 1.
        // Raw 40 mitigated to 30 against defence 8 gives 22, and against defence 50 gives 1.
        damage = raw <= 0 ? 0 : Math.Max(1, damage - _mine.Gear(player.Id).Defence);
        int redirected = 0;
        if (_redirects.TryGetValue(player.Id, out List<(string Vanguard, int Percent, long Expires)>? list))
        {
            list.RemoveAll(r => tick >= r.Expires);
            foreach ((string Vanguard, int Percent, long) r in list.ToArray())
            {
                // Dead or disconnected vanguards are skipped but keep their entry until it
                // expires.
                if (!_mine.Players.TryGetValue(r.Vanguard, out MinePlayer? v) || !v.Alive || !v.Connected) continue;
                // Each share is a percent of the post-defence damage, capped by what is left. With
                // 22 damage and two 60% vanguards, the first takes 13 (22*60/100 rounded down) and
                // the second min(9, 13) = 9, so the ally takes 0. The long arithmetic keeps the
                // product from overflowing.
                int share = (int)Math.Min((long)damage - redirected, (long)damage * r.Percent / 100);
                if (share <= 0) continue;
                (int vLost, int vShield) = ApplyDamage(v, share, tick);
                // The vanguard's health loss plus shield absorption is credited as damage they
                // mitigated.
                _mine.Observe(r.Vanguard, tick).DamageMitigated += vLost + vShield;
                redirected += share;
                _mine.Note(tick, "redirect", $"{r.Vanguard} took {share} for {player.Id}");
            }
        }
        (int lost, int shielded) = ApplyDamage(player, damage - redirected, tick);
        // Guard is gained only from what this player lost or absorbed, not from shares sent to
        // vanguards.
        Guard.GainFromDamage(player.Id, lost + shielded, tick);
        return (lost, redirected, shielded, guarded);
    }

    /// <summary>Applies hp damage through shields and non-kill holds; returns (lost, absorbed).</summary>
    public (int Lost, int Absorbed) ApplyDamage(MinePlayer player, int damage, long tick)
    {
        (damage, int absorbed) = _mine.Shields.Absorb(player.Id, damage, tick);
        // From here on, damage is what is left after shields.
        int before = player.Health;
        int after = before - damage;
        // The saves are tried in order and the first that applies wins. A held player therefore
        // uses up neither an armed lifebloom nor the Ironheart cooldown.
        if (after <= 0)
        {
            if (IsHeld(player.Id, tick)) after = 1;
            else if (TryLifebloom(player, tick)) after = 1;
            else if (TryIronheart(player, tick)) after = Math.Max(1, _catalog.Find("ironheart").Param("healthLeft"));
            else after = 0;
        }
        else if (IsHeld(player.Id, tick)) after = Math.Max(1, after);
        // Writes health back, never below zero.
        player.Health = Math.Max(0, after);
        // Lost is health actually removed, so a save reports less than the incoming damage: 50
        // health hit for 80 and saved by lifebloom ends at 1 and reports 49.
        return (Math.Max(0, before - player.Health), absorbed);
    }

    /// <summary>
    /// Ironheart saves only if the ability is in the catalog, is equipped and is off cooldown; with
    /// no entry the ready tick defaults to zero.
    /// </summary>
    private bool TryIronheart(MinePlayer player, long tick)
    {
        AbilityDefinition ability = _catalog.Find("ironheart");
        if (ability is null || !Equipped(player.Id, "ironheart")
            || tick < _lethalSaveReady.GetValueOrDefault(player.Id))
            return false;
        // The cooldown starts at the tick of the save.
        _lethalSaveReady[player.Id] = tick + ability.CooldownTicks;
        _mine.Note(tick, "ironheart", player.Id);
        return true;
    }

    /// <summary>
    /// Armed casters are tried in ordinal id order, so the choice is deterministic. The first
    /// caster who is alive, connected and within horizontal range is used up.
    /// </summary>
    private bool TryLifebloom(MinePlayer player, long tick)
    {
        AbilityDefinition lifebloom = _catalog.Find("lifebloom");
        if (lifebloom is null) return false;
        long range = lifebloom.RangePixels * 1_000_000L;
        // Iterates a sorted copy because the chosen caster is removed inside the loop.
        foreach ((string caster, (_, int hold, int heal)) in _lifebloomArmed.OrderBy(a => a.Key, StringComparer.Ordinal).ToArray())
        {
            if (!_mine.Players.TryGetValue(caster, out MinePlayer? source) || !source.Alive || !source.Connected) continue;
            if (Math.Abs(source.Center.XMicroPixels - player.Center.XMicroPixels) > range) continue;
            _lifebloomArmed.Remove(caster);
            // The hold and its heal share one expiry. Until then, lethal hits leave the player at
            // 1 health, and when it ends Step pays the heal.
            _holds[player.Id] = (caster, tick + hold);
            _holdHeals[player.Id] = (heal, tick + hold);
            _mine.Note(tick, "lifebloom", player.Id);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears stamina, guard, redirects where this player is the ally, and the dodge window. Holds,
    /// statuses, buffs and the loadout stay in place.
    /// </summary>
    public void Remove(string player)
    {
        Stamina.Remove(player);
        Guard.Remove(player);
        _redirects.Remove(player);
        _dodgeUntil.Remove(player);
    }
}
