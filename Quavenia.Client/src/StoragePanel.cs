using Quavenia.Inventory;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>Why the open panel ended, for the screen's wording.</summary>
public enum PanelNotice { None, Ignored, Refreshed, AccessReduced, AccessRestored, AccessRemoved }

/// <summary>What the open chest panel is showing and how it keeps itself honest (contracts/03, decision: Container Revision for
/// Stale Writes, surface: Storage Panel). Pure: the screen reads it and forwards the button lifecycle to it, so the rules are
/// proved headless rather than only in play (contracts/08).
///
/// The rules it owns are: the panel rebinds to the same container by id on every world refresh, never to a stack slot; buttons are
/// disabled while their command is in flight and survive unrelated refreshes; a stale-revision rejection refreshes for a newer
/// revision and clears the marker rather than reporting a spurious problem; and any refusal leaves the expected values in place,
/// because the server's wording, not the client, describes what changed.</summary>
public sealed class StoragePanel
{
    /// <summary>The in-flight set, exposed so a screen can ask whether a transfer of a given stack is busy.</summary>
    public PendingCommands Pending { get; } = new();
    /// <summary>The chest the panel is bound to, or null when closed.</summary>
    public ContainerSummaryMessage Chest { get; private set; }
    /// <summary>The last outcome, empty when there is nothing to say.</summary>
    public string Banner { get; private set; } = "";
    /// <summary>True when the banner reports a problem rather than news. Errors are coloured; news is not.</summary>
    public bool BannerIsError { get; private set; }
    /// <summary>True while a newer revision is on its way, so buttons stay disabled for it and not for an earlier one.</summary>
    public bool Stale { get; private set; }
    /// <summary>
    /// Apply, DenyLocally and Revision all treat a null Chest as closed.
    /// </summary>
    public bool IsOpen => Chest is not null;
    /// <summary>The revision any next action must name, or -1 when closed. Always the newest one offered.</summary>
    public long Revision => Chest?.Revision ?? -1;

    /// <summary>Binds the panel to a container. A new panel starts with nothing in flight and no memory of an earlier chest.</summary>
    public void Open(ContainerSummaryMessage chest)
    {
        Chest = chest;
        Stale = false;
        // Keys from an earlier chest would otherwise block identical action keys on this one and
        // match results meant for the old panel.
        Pending.Clear();
        SetBanner("", false);
    }

    /// <summary>Unbinds and forgets every command in flight; a result that arrives afterwards is ignored.</summary>
    public void Close()
    {
        Chest = null;
        Stale = false;
        Pending.Clear();
    }

    /// <summary>Applies one world snapshot. The panel follows its chest by id and discards anything older than what it holds.</summary>
    public PanelNotice Apply(IReadOnlyList<ContainerSummaryMessage> containers)
    {
        // A closed panel ignores snapshots, so closing cannot be undone by a late refresh.
        if (Chest is null) return PanelNotice.None;
        var latest = containers.FirstOrDefault(c => c.ContainerId == Chest.ContainerId);
        if (latest is null) // Missing from an accepted snapshot: the owner removed access (contracts/08 edge cases).
        {
            // Close runs before the banner is set because Close leaves the banner untouched, so
            // the removal message survives.
            Close();
            SetBanner("The owner removed your access to this chest.", true);
            return PanelNotice.AccessRemoved;
        }
        // Reordered delivery: the world may change faster than HTTP responses return, so an older snapshot must never replace a
        // newer panel. The revision makes this safe without sequence numbers on the wire (contracts/06).
        if (latest.Revision < Chest.Revision) return PanelNotice.Ignored;
        // An equal revision is still applied, since access flags can change without the container
        // revision moving.
        var previous = Chest;
        Chest = latest;
        var wasStale = Stale;
        // Any accepted snapshot at or above the held revision ends the stale state, whether or not
        // it is the revision the conflict named.
        Stale = false;
        // Losses are checked before gains. A snapshot that removes withdraw but adds deposit
        // reports AccessReduced as an error.
        if (previous.CanWithdraw && !latest.CanWithdraw || previous.CanDeposit && !latest.CanDeposit)
        {
            SetBanner(latest.CanDeposit || latest.CanWithdraw ? $"Your access changed: {AccessText(latest)}." : "Your access to this chest was removed.", true);
            return PanelNotice.AccessReduced;
        }
        if (!previous.CanWithdraw && latest.CanWithdraw || !previous.CanDeposit && latest.CanDeposit)
        {
            SetBanner($"Your access changed: {AccessText(latest)}.", false);
            return PanelNotice.AccessRestored;
        }
        // An equal revision with unchanged access means nothing changed for the player, so the
        // banner is left alone.
        if (latest.Revision == previous.Revision) return PanelNotice.None;
        // "Try again" is only added when a conflict had marked the panel stale; ordinary refreshes
        // change nothing on screen.
        if (wasStale) SetBanner($"Chest updated to revision {latest.Revision}. Try again.", false);
        return PanelNotice.Refreshed;
    }

    /// <summary>Whether an action is allowed against the access the panel last saw, and why not. A client check is only a courtesy:
    /// the server is what enforces it, and a change in either direction arrives with the next refresh (decision: Container
    /// Revision for Stale Writes, "what changed? — access reduced or restored").</summary>
    public string DenyLocally(ContainerActionKind action)
    {
        if (Chest is null) return "No chest is open.";
        if (!Chest.CanWithdraw && action == ContainerActionKind.Withdraw) return "You can't take from this chest.";
        if (!Chest.CanDeposit && action == ContainerActionKind.Deposit) return "You can't put items in this chest.";
        return null;
    }

    /// <summary>The key a container action is in flight under. Public so the screen can show a button as busy on the row it belongs
    /// to and release it when the user acts elsewhere, without inventing a second key format that could disagree with the panel.</summary>
    public static string ActionKey(ContainerActionKind action, string item) => $"{action}:{item}";

    /// <summary>The outcome of one command this panel sent. A rejection is reported and the panel keeps what it showed: the full
    /// container and inventory always travel together, so there is nothing partial here to roll back (specification/11).</summary>
    public void OnResult(ContainerCommandResultMessage result)
    {
        // Results for operations this panel never began, or began before Clear, are dropped
        // without touching the banner.
        if (Pending.Resolve(result.OperationId) is null) return;
        if (result.Accepted) { SetBanner("", false); return; }
        if (result.RejectionCode == RejectionCodes.ContainerRevisionConflict)
        {
            // Stale only when the server names a revision newer than the one held. Otherwise the
            // panel already has it and the player can retry at once.
            Stale = result.ContainerRevision > Revision;
            SetBanner(Stale ? "The chest changed. Refreshing…" : "The chest changed. Try again.", true);
            return;
        }
        SetBanner(ServiceText.Explain(result.RejectionCode), true);
    }

    /// <summary>The player-facing name for the access held, matching the three-level model (decision: Container Access Levels).</summary>
    public static string AccessText(ContainerSummaryMessage chest) =>
        chest.CanDeposit ? chest.CanWithdraw ? "deposit and withdraw" : "deposit only" : chest.CanWithdraw ? "withdraw only" : "no access";

    /// <summary>
    /// An empty banner is never flagged as an error, whatever the caller passes.
    /// </summary>
    private void SetBanner(string text, bool error)
    {
        Banner = text;
        // Keeping the flag tied to non-empty text stops the screen colouring a blank banner.
        BannerIsError = error && text != "";
    }
}
