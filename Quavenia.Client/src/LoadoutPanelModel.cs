using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// The loadout panel: six slots, one catalog ability per slot.
/// </summary>
public sealed class LoadoutPanelModel
{
    private readonly AbilityCatalog _catalog;
    private readonly DisciplinePanelModel _disciplines;

    public LoadoutPanelModel(AbilityCatalog catalog, DisciplinePanelModel disciplines)
    {
        _catalog = catalog;
        _disciplines = disciplines;
    }

    /// <summary>Latest authoritative loadout (null before the first message).</summary>
    public LoadoutStateMessage? State { get; private set; }

    public string Banner { get; private set; } = "";

    public bool BannerIsError { get; private set; }

    public PendingCommands Pending { get; } = new();

    /// <summary>Which slot the list assigns to.</summary>
    public int SelectedSlot { get; private set; } = 1;

    public void Update(LoadoutStateMessage state) => State = state;

    public void SelectSlot(int slot) => SelectedSlot = Math.Clamp(slot, 1, 6);

    /// <summary>
    /// Every catalog ability, in deterministic order, with its current
    /// discipline and whether the character has unlocked it.
    /// </summary>
    public IReadOnlyList<AbilityRow> Abilities()
    {
        // Before the first state every slot reads as empty, so no ability shows as equipped.
        var equipped = State?.Slots ?? new string?[6];
        return _catalog.Abilities
            .OrderBy(a => (byte)a.DisciplineValue)
            .ThenBy(a => a.UnlockLevel)
            .Select(a =>
            {
                // Unlock is judged against the character's current discipline level, so a row can
                // flip to locked or unlocked when disciplines change without a new loadout state.
                var level = _disciplines.LevelOf(a.Discipline);
                // IndexOf gives -1 when the ability is in no slot, so the +1 makes 0 mean
                // unequipped and 1 to 6 name a slot.
                var slot = Array.IndexOf(equipped.ToArray(), a.Id) + 1;
                return new AbilityRow(
                    a.Id,
                    a.Name,
                    ItemTooltip.Titled(a.Discipline),
                    a.UnlockLevel,
                    level >= a.UnlockLevel,
                    slot,
                    Line(a, level));
            })
            .ToArray();
    }

    private static string Line(AbilityDefinition a, int level)
    {
        // A locked ability reports the gap instead of its effect text, e.g. "needs X 10 (you have
        // 7)".
        if (level < a.UnlockLevel)
        {
            return $"Locked: needs {ItemTooltip.Titled(a.Discipline)} {a.UnlockLevel} (you have {level}).";
        }

        return AbilityText.Line(a, level);
    }

    /// <summary>
    /// The six slots with the abilities currently in them (id, name).
    /// </summary>
    public IReadOnlyList<(int number, string? abilityId, string name)> Slots() =>
        Enumerable.Range(1, 6)
            .Select(i =>
            {
                // Slot numbers are 1-based for display while the array is 0-based, hence i - 1.
                var id = State?.Slots[i - 1];
                return (i, id, id is null ? "(empty)" : _catalog.Find(id)?.Name ?? id);
            })
            .ToArray();

    /// <summary>
    /// Pressing a slot assigns the selected ability here. Moving an ability
    /// already equipped elsewhere clears its old slot.
    /// </summary>
    public string?[] With(int slot, string? abilityId)
    {
        // Works on a copy so the authoritative State is not changed until the server answers.
        var slots = (State?.Slots ?? new string?[6]).ToArray();
        // A null id clears the slot without touching the others, so several empty slots may
        // coexist.
        if (abilityId is not null)
        {
            // Clearing every other copy first keeps each ability in at most one slot, which the
            // server rejects otherwise as a duplicate.
            for (var i = 0; i < slots.Length; i++)
            {
                if (slots[i] == abilityId)
                {
                    slots[i] = null;
                }
            }
        }

        // slot must be 1 to 6; anything else throws here because the array holds exactly six
        // entries.
        slots[slot - 1] = abilityId;
        return slots;
    }

    /// <summary>
    /// Whether the authority will let this ability into a slot: it must
    /// exist and be available at the character's current level.
    /// </summary>
    public bool CanAssign(string abilityId, long now)
    {
        // Mirrors the server's lock and existence checks so the list can grey out rows, and also
        // refuses while a loadout command is still in flight.
        var ability = _catalog.Find(abilityId);
        return ability is not null
            && _disciplines.LevelOf(ability.Discipline) >= ability.UnlockLevel
            && !Pending.IsPending("loadout", now);
    }

    public void Resolve(LoadoutSetResultMessage result)
    {
        // The pending entry is cleared whether the result is accepted or not, so the controls
        // unlock either way.
        Pending.Resolve(result.OperationId);
        // A result without a state leaves the previous loadout in place rather than blanking it.
        if (result.State is { } state)
        {
            State = state;
        }

        // Acceptance clears the banner; a rejection says why.
        Banner = result.Accepted ? "" : Explain(result.RejectionCode);
        BannerIsError = !result.Accepted;
    }

    public static string Explain(string code) => code switch
    {
        "ability_locked" => "You have not unlocked that ability yet.",
        "ability_unknown" => "That ability does not exist.",
        "ability_duplicate" => "An ability can only be equipped once.",
        "slots_invalid" => "A loadout has exactly six slots.",
        "in_encounter" => "You cannot change your loadout during a run.",
        "operation_id_reused" => "That request was already used.",
        "" or null => "",
        _ => $"That was not allowed ({code}).",
    };
}
