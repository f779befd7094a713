/*
 * Draws a dungeon encounter screen on a Godot canvas layer and, every frame, keeps three views in
 * step with the party, encounter and reward models: a side-view arena, a party panel and a reward
 * panel. _Process works out which panels should be open from key presses, new invitations and
 * finished runs, then sets their visibility and refreshes only the visible ones. Each panel
 * rebuilds its child controls only when a signature string, built from every value it displays,
 * changes, so buttons survive between frames. Clicks go out through the Hooks delegates, and party
 * commands must first pass the model's pending-attempt gate. The nested canvas repaints from the
 * encounter snapshot every frame while it is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quavenia.Client;

/// <summary>Dungeon presentation: the side-view arena, the party panel and the result/reward panel. Window controls live
/// inside these panels (UI skill), rebuilt only when their signature changes so they are never reparented mid-click.</summary>
public partial class EncounterHud : CanvasLayer
{
    /// <summary>
    /// Delegates supplied by the host: Self gives the local character id and OnlinePlayers the
    /// invite candidates. SendParty takes the command kind, party id, target id, encounter key and
    /// attempt id, and SendClaim takes a run id; the values both return are ignored here.
    /// </summary>
    public sealed record Hooks(
        Func<Guid> Self,
        Func<IReadOnlyList<(Guid Id, string Name)>> OnlinePlayers,
        Func<Domain.PartyCommandKind, Guid?, Guid?, string?, Guid, Guid> SendParty,
        Func<Guid, bool> SendClaim);

    /// <summary>
    /// GroundY is the screen y of the floor line, and sprites and cue shapes are anchored to it;
    /// ArenaLeft is where the current room's base world x lands on screen.
    /// </summary>
    public const int ArenaLeft = 20; public const int GroundY = 250; // world x origin of the 640px arena at screen 20
    private readonly PartyPanelModel _party;
    private readonly EncounterHudModel _encounter;
    private readonly RewardPanelModel _rewards;
    private readonly Hooks _hooks;
    /// <summary>
    /// Read once, when the HUD is constructed; only the exact value "1" turns off the pulsing cue
    /// alpha and the red hit flash.
    /// </summary>
    private readonly bool _reducedMotion = System.Environment.GetEnvironmentVariable("QUAVENIA_REDUCED_MOTION") == "1";

    /// <summary>
    /// These are assigned in _Ready, so _Process and the public properties expect _Ready to have
    /// run first.
    /// </summary>
    private Godot.Panel _partyPanel = null!, _rewardPanel = null!;
    private Control _partyBody = null!, _rewardBody = null!;
    private ArenaCanvas _arena = null!;
    private Button _chip = null!;
    /// <summary>
    /// Every signature contains '#' separators, so an empty value never matches and forces the next
    /// refresh to rebuild.
    /// </summary>
    private string _partySignature = "", _rewardSignature = "";
    // Dismissal is remembered by run so the next run's start shows its own snapshot immediately.
    private Guid _dismissedRun;
    /// <summary>
    /// These hold what the player asked for; real visibility is derived in _Process, so the party
    /// panel stays hidden during an active encounter even when _partyOpen is true.
    /// </summary>
    private bool _partyOpen, _rewardOpen;
    /// <summary>
    /// Invitation count from the last frame outside an encounter; a count above it opens the party
    /// panel automatically.
    /// </summary>
    private int _seenInvites;
    /// <summary>
    /// Run the reward panel is pinned to; Guid.Empty lets RefreshRewards pick one.
    /// </summary>
    private Guid _rewardRun;

    /// <summary>
    /// Layer 20 draws this canvas layer above layers with lower numbers.
    /// </summary>
    public EncounterHud(PartyPanelModel party, EncounterHudModel encounter, RewardPanelModel rewards, Hooks hooks)
    { _party = party; _encounter = encounter; _rewards = rewards; _hooks = hooks; Layer = 20; }

    public override void _Ready()
    {
        // Covers the full 640x360 view but ignores the mouse so clicks reach the panels; hidden
        // until a snapshot exists.
        _arena = new ArenaCanvas(_encounter, _reducedMotion) { Position = Vector2.Zero, Size = new Vector2(640, 360), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        AddChild(_arena);

        _partyPanel = UiKit.Panel(this, new Vector2(2, 60), new Vector2(178, 168));
        _partyPanel.Visible = false;
        // Rebuilt children go into this body, so clearing it leaves the panel frame in place; the
        // body ignores the mouse but its buttons still receive input.
        _partyBody = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _partyPanel.AddChild(_partyBody);

        _rewardPanel = UiKit.Panel(this, new Vector2(190, 92), new Vector2(260, 172));
        _rewardPanel.Visible = false;
        _rewardBody = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _rewardPanel.AddChild(_rewardBody);

        // The chip reuses the toggle_party binding label with its brackets stripped. Clicking only
        // sets _rewardOpen, and the chip then disappears next frame because it shows only while
        // the reward panel is closed.
        _chip = UiKit.Button("Rewards ready [" + ControlBindings.Label("toggle_party").Trim('[', ']') + "]", () => _rewardOpen = true);
        _chip.Position = new Vector2(250, 60); _chip.Size = new Vector2(140, 18); _chip.Visible = false;
        AddChild(_chip);
    }

    public override void _Process(double delta)
    {
        var now = DateTimeOffset.UtcNow;
        // The reward branch needs pending rewards, a closed party panel and no active encounter.
        // Otherwise the key flips the party panel even mid-encounter, where the panel stays hidden
        // until the encounter ends.
        if (Input.IsActionJustPressed("toggle_party"))
        {
            // P cycles: rewards panel when there is an unclaimed reward, otherwise the party panel.
            if (_rewards.HasPending && !_partyOpen && !_encounter.Active) _rewardOpen = !_rewardOpen;
            else _partyOpen = !_partyOpen;
        }
        // An invite opens the panel once; the player can close it again.
        int inviteCount = _party.Invitations(now).Count;
        // Counts are tracked only outside encounters. If two invites arrive mid-fight with
        // _seenInvites at 0, the panel opens as soon as the fight ends. Expired invites lower the
        // stored count, so a later invite opens the panel again.
        if (!_encounter.Active) { if (inviteCount > _seenInvites) _partyOpen = true; _seenInvites = inviteCount; }
        // A freshly-finished run's result opens itself, once per run (not while closed-after-dismissal).
        if (_encounter.Finished && _encounter.Snapshot.RunId != _dismissedRun && _rewards.LastResult?.RunId == _encounter.Snapshot.RunId)
        { _rewardOpen = true; _rewardRun = _rewards.LastResult.RunId; }

        // A finished snapshot keeps the arena visible until its run is dismissed; a new run has a
        // different id and shows at once.
        bool arenaOpen = _encounter.Snapshot is not null && _encounter.Snapshot.RunId != _dismissedRun;
        _arena.Visible = arenaOpen;
        // The Godot Canvas only redraws on request; the authoritative model changes without it, so repaint per frame while open.
        if (arenaOpen) _arena.QueueRedraw();
        // Panel and chip are suppressed during an active encounter, mirroring the toggle key's
        // conditions.
        _partyPanel.Visible = _partyOpen && !_encounter.Active;
        _rewardPanel.Visible = _rewardOpen;
        _chip.Visible = _rewards.HasPending && !_rewardOpen && !_encounter.Active;

        // Hidden panels are not refreshed, so they keep their old children and signature until
        // shown again.
        if (_partyPanel.Visible) RefreshParty(now);
        if (_rewardPanel.Visible) RefreshRewards();
    }

    /// <summary>
    /// Uses two clocks: the wall-clock now for invitation countdowns and engine milliseconds for
    /// the Can* and Pending timing gates.
    /// </summary>
    private void RefreshParty(DateTimeOffset now)
    {
        long now64 = (long)Time.GetTicksMsec();
        var rows = _party.Rows();
        var invites = _party.Invitations(now);
        // Candidates exclude the local character and current members and are capped at four.
        var online = _hooks.OnlinePlayers().Where(p => p.Id != _hooks.Self() && rows.All(r => r.CharacterId != p.Id)).Take(4).ToArray();
        // Invite seconds are divided by 5, so the countdown text rebuilds only in 5 s steps: 14
        // and 10 both give 2, while 9 gives 1 and triggers a rebuild.
        string signature = string.Join("|", rows.Select(r => $"{r.CharacterId:N}{r.IsLeader}{r.Connected}{r.Marker}"))
            + $"#{string.Join("|", invites.Select(i => $"{i.PartyId:N}{i.SecondsLeft / 5}{_party.CanAccept(i.PartyId, now64)}"))}#{string.Join("|", online.Select(o => o.Id.ToString("N")))}#"
            + $"{_party.Banner}{_party.RunOpen}{_party.SelfInside()}{_party.CanCreate(now64)}{_party.CanInvite(now64)}{_party.CanEnter(now64)}{_party.CanLeave(now64)}{_party.Pending.Count}{_party.State?.Run?.ActiveCount}";
        if (signature == _partySignature) return;
        _partySignature = signature;
        // QueueFree deletes nodes at the end of the frame, so the old children linger briefly
        // beside the new ones added below.
        foreach (Node child in _partyBody.GetChildren()) child.QueueFree();

        int y = 2;
        Add(_partyBody, UiKit.Label(_partyBody, new Vector2(4, y), 10, UiKit.Gold), _party.InParty ? $"PARTY ({rows.Count}/{PartyPanelModel.Capacity})" : "NO PARTY");
        y += 14;
        foreach (var row in rows)
        {
            // "> " marks the local player, and two spaces keep the other names aligned with it.
            string line = (row.IsSelf ? "> " : "  ") + row.Name + (row.Marker.Length > 0 ? "  [" + row.Marker + "]" : "");
            Add(_partyBody, UiKit.Label(_partyBody, new Vector2(4, y), 9, row.Connected ? UiKit.Text : UiKit.TextDim), line);
            y += 11;
        }
        var run = _party.State?.Run;
        if (run is not null)
        {
            Add(_partyBody, UiKit.Label(_partyBody, new Vector2(4, y), 9, UiKit.Gold), $"Broken Mine: {run.ActiveCount}/{run.Capacity} inside" + (run.Open ? "" : " (closed)"));
            y += 12;
        }
        // At most two invites are shown, each taking 30 px for its label plus its Accept button
        // row.
        foreach (var invite in invites.Take(2))
        {
            // A per-invite copy, so each Accept handler sends its own party id.
            var partyId = invite.PartyId;
            Add(_partyBody, UiKit.Label(_partyBody, new Vector2(4, y), 9, UiKit.Good), $"Invite from {invite.FromName} ({invite.SecondsLeft}s)");
            // The pending key includes the party id, so accepts for different parties are gated
            // separately.
            AddButton(_partyBody, "Accept", new Vector2(4, y + 10), 44, _party.CanAccept(partyId, now64), () => Send("accept:" + partyId.ToString("N"), Domain.PartyCommandKind.Accept, partyId, null, null));
            y += 30;
        }
        int x = 4;
        // Create and the Enter/Leave pair share the same row because InParty makes them exclusive.
        if (!_party.InParty) AddButton(_partyBody, "Create party", new Vector2(x, y), 70, _party.CanCreate(now64), () => Send("create", Domain.PartyCommandKind.Create, null, null, null));
        if (_party.InParty)
        {
            AddButton(_partyBody, _party.EnterLabel, new Vector2(x, y), 92, _party.CanEnter(now64), () => Send("enter", Domain.PartyCommandKind.EnterEncounter, null, null, "broken_mine"));
            AddButton(_partyBody, "Leave", new Vector2(x + 96, y), 44, _party.CanLeave(now64), () => Send("leave", Domain.PartyCommandKind.Leave, null, null, null));
            // Advances by 20 px, the height of one button row plus spacing.
            y += 20;
            // Only the leader sees invite buttons, one 19 px row per online candidate.
            if (_party.IsLeader) foreach (var player in online)
            {
                var target = player.Id;
                AddButton(_partyBody, "Invite " + player.Name, new Vector2(4, y), 130, _party.CanInvite(now64), () => Send("invite", Domain.PartyCommandKind.Invite, null, target, null));
                y += 19;
            }
        }
        // The banner sits at a fixed y of 150 near the panel bottom, independent of the running y.
        if (_party.Banner.Length > 0) Add(_partyBody, UiKit.Label(_partyBody, new Vector2(4, 150), 9, _party.BannerIsError ? UiKit.Bad : UiKit.Text), _party.Banner);
    }

    /// <summary>
    /// Each click gets a fresh attempt id; when Pending.TryBegin refuses the key, nothing is sent
    /// and the panel is not forced to rebuild.
    /// </summary>
    private void Send(string key, Domain.PartyCommandKind kind, Guid? party, Guid? target, string? encounter)
    {
        var attempt = Guid.NewGuid();
        if (!_party.Pending.TryBegin(key, attempt, (long)Time.GetTicksMsec())) return;
        _hooks.SendParty(kind, party, target, encounter, attempt);
        _partySignature = ""; // force a rebuild so the disabled state shows immediately
    }

    /// <summary>
    /// Run choice: the pinned run first, then the first run with pending rewards, then the last
    /// result's run; if all of these are Guid.Empty, the panel shows no rows.
    /// </summary>
    private void RefreshRewards()
    {
        long now64 = (long)Time.GetTicksMsec();
        Guid run = _rewardRun != Guid.Empty ? _rewardRun : _rewards.RunsWithPending.FirstOrDefault();
        if (run == Guid.Empty && _rewards.LastResult is not null) run = _rewards.LastResult.RunId;
        var rows = run == Guid.Empty ? (IReadOnlyList<RewardRow>)Array.Empty<RewardRow>() : _rewards.Rows(run);
        // Each row contributes its id and status joined without a separator, and the run id is
        // appended so switching runs forces a rebuild.
        string signature = string.Join("|", rows.Select(r => r.RewardId + r.Status)) + "#"
            + $"{_rewards.Banner}{_rewards.ResultHeadline}{_rewards.CanClaim(run, now64)}{run}";
        if (signature == _rewardSignature) return;
        _rewardSignature = signature;
        foreach (Node child in _rewardBody.GetChildren()) child.QueueFree();

        int y = 2;
        // The heading and result block appear only when the displayed run is the last result's
        // run.
        Add(_rewardBody, UiKit.Label(_rewardBody, new Vector2(4, y), 10, UiKit.Gold), _rewards.LastResult?.RunId == run ? "BROKEN MINE RESULT" : "REWARDS");
        y += 14;
        if (_rewards.LastResult?.RunId == run)
        {
            // Outcome 1 is shown in the good colour, and any other outcome in the bad colour.
            Add(_rewardBody, UiKit.Label(_rewardBody, new Vector2(4, y), 9, _rewards.LastResult.Outcome == 1 ? UiKit.Good : UiKit.Bad), _rewards.ResultHeadline);
            y += 12;
            var detail = UiKit.Label(_rewardBody, new Vector2(4, y), 9, UiKit.TextDim);
            // The detail label is sized by hand to 242x30 with word wrapping, and y advances 34 to
            // clear that box.
            detail.Size = new Vector2(242, 30); detail.AutowrapMode = TextServer.AutowrapMode.WordSmart; detail.Text = _rewards.ResultDetail;
            y += 34;
        }
        foreach (var row in rows)
        {
            // Any status other than Unclaimed is shown as claimed.
            bool claimed = row.Status != RewardPanelModel.Unclaimed;
            Add(_rewardBody, UiKit.Label(_rewardBody, new Vector2(4, y), 9, claimed ? UiKit.Good : UiKit.Text), (claimed ? "[claimed] " : "[ready] ") + row.Description);
            y += 11;
        }
        // The empty message is skipped when the last result is marked eligible, even though no
        // rows are listed yet.
        if (rows.Count == 0 && _rewards.LastResult?.Eligible != true) Add(_rewardBody, UiKit.Label(_rewardBody, new Vector2(4, y), 9, UiKit.TextDim), "Nothing to claim.");
        var runCopy = run;
        // After sending the claim, the signature is cleared so CanClaim is re-evaluated and the
        // button redrawn on the next frame.
        AddButton(_rewardBody, "Claim rewards", new Vector2(4, 138), 90, _rewards.CanClaim(run, now64), () => { _hooks.SendClaim(runCopy); _rewardSignature = ""; });
        // Close unpins the run and, when the snapshot has a non-zero outcome, records its run as
        // dismissed; that hides the arena and stops the result from reopening the panel.
        AddButton(_rewardBody, "Close", new Vector2(98, 138), 44, true, () => { _rewardOpen = false; _rewardRun = Guid.Empty; if (_encounter.Snapshot is { Outcome: not 0 } s) _dismissedRun = s.RunId; });
        if (_rewards.Banner.Length > 0) Add(_rewardBody, UiKit.Label(_rewardBody, new Vector2(4, 122), 9, _rewards.BannerIsError ? UiKit.Bad : UiKit.Text), _rewards.Banner);
    }

    private static void Add(Control parent, Label label, string text) { label.Text = text; /* caller already added it when created */ }

    /// <summary>
    /// Buttons are always 17 px tall and are disabled rather than omitted when their gate fails, so
    /// the layout stays fixed.
    /// </summary>
    private static void AddButton(Control parent, string text, Vector2 position, int width, bool enabled, Action action)
    {
        var b = UiKit.Button(text, action); b.Position = position; b.Size = new Vector2(width, 17); b.Disabled = !enabled;
        parent.AddChild(b);
    }

    // ----- side-view arena -------------------------------------------------------------------------------

    private sealed partial class ArenaCanvas : Control
    {
        private readonly EncounterHudModel _model;
        private readonly bool _reducedMotion;
        private static readonly Font Font = ThemeDB.FallbackFont;
        /// <summary>
        /// Rewritten at the end of each _Draw with room, tick, objective and cue and frame counts;
        /// exposed through ArenaSummary.
        /// </summary>
        public string Summary { get; private set; } = "";

        public ArenaCanvas(EncounterHudModel model, bool reducedMotion) { _model = model; _reducedMotion = reducedMotion; }

        public override void _Draw()
        {
            // Without a snapshot nothing is drawn, and Summary keeps its previous value.
            var s = _model.Snapshot; if (s is null) return;
            // Each room is a 1000-unit world segment; the camera shifts back to 0.
            int roomBase = s.Room * 1000;
            // Example: in room 2 the base is 2000, so world x 2150 lands at screen x 20 + 150 =
            // 170.
            float World(int worldX) => ArenaLeft + (worldX - roomBase);
            DrawRect(new Rect2(0, 0, 640, 360), new Color(0.05f, 0.07f, 0.09f, 0.94f));
            DrawRect(new Rect2(0, GroundY, 640, 360 - GroundY), new Color("2a2f33"));
            DrawLine(new Vector2(0, GroundY), new Vector2(640, GroundY), new Color("8a8f94"), 1);

            // Telegraphs are the communication layer: dashed warning and filled active.
            foreach (var cue in _model.Cues()) DrawCue(cue, World, s.Tick);

            // Roaming goblins are part of the mine's ambience.
            if (s.Room == 0) foreach (var g in s.Goblins)
            {
                // Living goblins show their health above the body; dead ones stay drawn with an
                // "x".
                bool alive = g.Health > 0; var p = new Vector2(World(g.X), GroundY);
                DrawRect(new Rect2(p.X - 5, p.Y - 14, 10, 14), alive ? new Color("6f8f3a") : new Color("3a3f34"));
                Text(p + new Vector2(0, -18), alive ? $"{g.Health}" : "x", 8, UiKit.Text, true);
            }

            // Boss frame standing on the ground; it visibly exposes during the window.
            if (s.Room == 2)
            {
                // The guardian is drawn only in room 2 as a 60x80 block centred on its world x;
                // Exposed changes its fill, outline and caption.
                var gp = new Vector2(World(s.GuardianX), GroundY);
                DrawRect(new Rect2(gp.X - 30, gp.Y - 80, 60, 80), s.Exposed ? new Color("d9c46a") : new Color("6b6f73"));
                DrawRect(new Rect2(gp.X - 30, gp.Y - 80, 60, 80), s.Exposed ? Warn : Ink, false, 2);
                Text(gp + new Vector2(0, -84), s.Exposed ? "EXPOSED" : "GUARDIAN", 8, s.Exposed ? Warn : UiKit.Text, true);
            }

            // Players as simple shapes: their class-commitment role colours them.
            foreach (var p in s.Players)
            {
                bool self = p.Id == _model.SelfId;
                // Airborne players are lifted 16 px off the ground line.
                int lift = p.Airborne ? 16 : 0;
                var at = new Vector2(World(p.X), GroundY - lift);
                // Precedence: dead beats disconnected, which beats role; roles 1 and 3 have their
                // own colours, and every other role shares the default.
                Color body = !p.Alive ? new Color("55403a") : !p.Connected ? new Color("50565c")
                    : p.Role switch { 1 => new Color("6c8fc4"), 3 => new Color("7fc48a"), _ => new Color("c4a06c") };
                DrawRect(new Rect2(at.X - 6, at.Y - 22, 12, 22), body);
                DrawRect(new Rect2(at.X - 6, at.Y - 22, 12, 22), self ? UiKit.Gold : Ink, false, self ? 2 : 1);
                // Only the first character of the role name is shown, prefixed with "YOU " for the
                // local player.
                Text(at + new Vector2(0, -26), (self ? "YOU " : "") + EncounterHudModel.RoleName(p.Role)[..1], 8, self ? UiKit.Gold : UiKit.Text, true);
                // The shield ring is centred on the middle of the 22 px body.
                if (p.Shield > 0) DrawArc(at + new Vector2(0, -11), 10, 0, Mathf.Tau, 16, new Color("9bd7ff"), 1);
            }

            // Frames (name + role + bars).
            DrawFrames();
            // Ability bar + resources.
            DrawSlots();
            // Boss name + integrity.
            var boss = _model.Boss();
            // The boss bar is skipped whenever the model reports no boss.
            if (boss is not null) DrawBossBar(boss);
            // Rubble progress when this room needs it.
            DrawRubble(s);

            // The objective line turns red when the snapshot's Outcome is 2.
            Text(new Vector2(320, 292), _model.RoomName.ToUpperInvariant() + ": " + _model.Objective, 9, s.Outcome == 2 ? UiKit.Bad : UiKit.Text, true);
            Text(new Vector2(320, 304), AbilityHint(s), 8, UiKit.TextDim, true);
            // Only the most recent hit on the local player is shown.
            var hit = _model.HitsOnSelf().LastOrDefault();
            if (hit is not null)
            {
                Text(new Vector2(320, 318), $"You took {hit.Damage} from {hit.Attack.ToUpperInvariant()}" + (hit.Dodged ? " (dodged)" : ""), 9, Danger, true);
                // The full-screen red tint is drawn only for undodged hits, only when motion is
                // allowed, and lasts as long as HitsOnSelf keeps returning that hit.
                if (!_reducedMotion && !hit.Dodged) DrawRect(new Rect2(0, 0, 640, 360), new Color(0.8f, 0.1f, 0.05f, 0.12f));
            }

            Summary = $"{_model.RoomName}|tick {s.Tick}|{_model.Objective}|cues {_model.Cues().Count}|frames {_model.Frames().Count}";
        }

        private void DrawCue(TelegraphCue cue, Func<int, float> x, long tick)
        {
            // Cue x comes from the room-relative mapping passed in, so cues move with the camera
            // like every other sprite.
            var shape = cue.Shape; float sx = x(shape.CenterX); bool warning = cue.Phase == TelegraphPhase.Warning;
            Color colour = warning ? Warn : Danger;
            // Alpha swings between 0.5 and 1.0 with the tick; reduced motion fixes it at 1.
            float flash = _reducedMotion ? 1f : 0.75f + 0.25f * Mathf.Sin(tick * 0.5f);
            colour.A = flash;
            switch (shape.Kind)
            {
                case 0: // circle
                    // Warning circles are dashed and unfilled, while active circles are solid with
                    // a translucent fill.
                    DrawCircleOutline(new Vector2(sx, GroundY), shape.Radius, colour, warning, !warning);
                    break;
                case 1: // growing cone
                    // Active cones grow with the tick: start 100, end 110 and tick 105 give half
                    // the radius. Math.Max(1, …) keeps a zero-length window from dividing by zero.
                    float fraction = warning ? 1f : Mathf.Clamp((tick - shape.ActiveStartTick) / (float)Math.Max(1, shape.ActiveEndTick - shape.ActiveStartTick), 0f, 1f);
                    DrawCircleOutline(new Vector2(sx, GroundY), shape.Radius * fraction, colour, warning, false);
                    break;
                default: // rectangle
                    // A non-negative facing extends the box right from the centre; a negative one
                    // extends it left by the reach.
                    float left = shape.Facing >= 0 ? sx : sx - shape.Reach;
                    // The box rises from the ground and is at least 60 px tall, because HalfHeight
                    // is clamped to 30 and then doubled.
                    var r = new Rect2(left, GroundY - Math.Max(shape.HalfHeight, 30) * 2, shape.Reach, Math.Max(shape.HalfHeight, 30) * 2);
                    if (!warning) DrawRect(r, new Color(colour.R, colour.G, colour.B, 0.35f));
                    DrawDashedRect(r, colour, warning);
                    break;
            }
            // Labels sit at a fixed height of 154, with the lock-on warning 12 px above.
            Text(new Vector2(sx, 154), cue.Label, 9, warning ? Warn : Danger, true);
            if (cue.AimsAtSelf) Text(new Vector2(sx, 142), "LOCKED ON YOU", 8, Danger, true);
        }

        /// <summary>
        /// The circle is drawn as 40 chords; dashing skips every odd chord, leaving 20 dashes.
        /// </summary>
        private void DrawCircleOutline(Vector2 center, float radius, Color colour, bool dashed, bool fill)
        {
            if (fill) DrawCircle(center, radius, new Color(colour.R, colour.G, colour.B, 0.3f));
            const int segments = 40;
            for (int i = 0; i < segments; i++)
            {
                float a = Mathf.Tau * i / segments, b = Mathf.Tau * (i + 1) / segments;
                if (dashed && i % 2 == 1) continue;
                DrawLine(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius, colour, 2f);
            }
        }

        private void DrawDashedRect(Rect2 r, Color colour, bool dashed)
        {
            if (!dashed) { DrawRect(r, colour, false, 2f); return; }
            // Dashes are 4 px long and repeat every 8 px, clipped by Math.Min so none runs past
            // the rectangle's edge.
            for (float x = r.Position.X; x < r.End.X; x += 8) { DrawLine(new Vector2(x, r.Position.Y), new Vector2(Math.Min(x + 4, r.End.X), r.Position.Y), colour, 2); DrawLine(new Vector2(x, r.End.Y), new Vector2(Math.Min(x + 4, r.End.X), r.End.Y), colour, 2); }
            for (float y = r.Position.Y; y < r.End.Y; y += 8) { DrawLine(new Vector2(r.Position.X, y), new Vector2(r.Position.X, Math.Min(y + 4, r.End.Y)), colour, 2); DrawLine(new Vector2(r.End.X, y), new Vector2(r.End.X, Math.Min(y + 4, r.End.Y)), colour, 2); }
        }

        private void DrawFrames()
        {
            // Frames stack downward from y 62, 25 px apart.
            float y = 62;
            foreach (var f in _model.Frames())
            {
                DrawRect(new Rect2(4, y, 100, 22), new Color(0, 0, 0, 0.55f));
                Text(new Vector2(8, y + 9), (f.IsSelf ? "> " : "") + f.Name + " " + f.RoleName, 8, f.IsSelf ? UiKit.Gold : UiKit.Text);
                DrawRect(new Rect2(8, y + 12, 70, 6), new Color("3a1f1c"));
                // The fill width scales the 70 px track by HealthFraction.
                DrawRect(new Rect2(8, y + 12, (float)(70 * f.HealthFraction), 6), f.Alive ? new Color("8fc46a") : new Color("55403a"));
                // Status text replaces the health number when present, and "DOWN" is shown in the
                // bad colour.
                Text(new Vector2(82, y + 18), f.Status.Length > 0 ? f.Status : $"{f.Health}", 8, f.Status == "DOWN" ? UiKit.Bad : UiKit.TextDim);
                y += 25;
            }
        }

        private void DrawSlots()
        {
            var slots = _model.SlotCues(); if (slots.Count == 0) return;
            for (int i = 0; i < slots.Count; i++)
            {
                // Slots are 100 px wide, 104 px apart, along the bottom strip.
                var slot = slots[i]; int left = 8 + i * 104;
                DrawRect(new Rect2(left, 326, 100, 26), new Color(0, 0, 0, 0.62f));
                DrawRect(new Rect2(left, 326, 100, 26), slot.Usable ? UiKit.Gold : new Color("55606a"), false, 1);
                Text(new Vector2(left + 3, 336), ControlBindings.Label($"ability_{slot.Slot}") + " " + slot.Name, 8, slot.Usable ? UiKit.Text : UiKit.TextDim);
                Text(new Vector2(left + 3, 347), slot.State, 8, slot.Usable ? UiKit.Good : UiKit.TextDim);
            }
            // The resource line appears only when the model has resources; the dodge cooldown
            // shows one decimal, or "ready" at zero.
            if (_model.Resources is { } r) Text(new Vector2(320, 358), $"Stamina {r.Stamina}   Guard {r.Guard}   Focus {r.Focus}   Dodge {(r.DodgeCooldownSeconds > 0 ? r.DodgeCooldownSeconds.ToString("0.0") + "s" : "ready")} [{ControlBindings.Label("dodge").Trim('[', ']')}]", 8, UiKit.TextDim, true);
        }

        private void DrawBossBar(BossFrame boss)
        {
            DrawRect(new Rect2(170, 62, 300, 12), new Color(0, 0, 0, 0.6f));
            // The fill spans up to 296 px inside the 300 px frame and uses Warn while the boss is
            // exposed.
            DrawRect(new Rect2(172, 64, (float)(296 * boss.HealthFraction), 8), boss.Exposed ? Warn : new Color("b0493a"));
            Text(new Vector2(320, 84), $"{boss.Name}  {boss.Health}/{boss.MaximumHealth}  |  {boss.Phase}", 8, boss.Exposed ? Warn : UiKit.Text, true);
        }

        private void DrawRubble(Protocol.MineSnapshotMessage s)
        {
            // This runs only in room 1, and a zero requirement returns early so the divisions
            // below never divide by zero.
            if (s.Room != 1 || s.RubbleRequired == 0) return;
            DrawRect(new Rect2(220, 62, 200, 10), new Color(0, 0, 0, 0.6f));
            DrawRect(new Rect2(222, 64, 196f * s.RubbleProgress / s.RubbleRequired, 6), new Color("b8a070"));
            // Integer percent: progress 3 of 8 gives 300 / 8 = 37%.
            Text(new Vector2(320, 82), $"Rubble {100 * s.RubbleProgress / s.RubbleRequired}%  (hold {ControlBindings.Label("encounter_interact")})", 8, UiKit.Text, true);
        }

        private string AbilityHint(Protocol.MineSnapshotMessage s)
        {
            return ControlBindings.Label("move_left") + ControlBindings.Label("move_right") + " move   "
                + ControlBindings.Label("jump") + " jump   " + ControlBindings.Label("dodge") + " dodge   " + ControlBindings.Label("target_next") + " next ally";
        }

        /// <summary>
        /// Width is measured so text can be centred on the point, and a one-pixel-offset shadow is
        /// drawn beneath it.
        /// </summary>
        private void Text(Vector2 at, string text, int size, Color colour, bool center = false)
        {
            float w = Font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
            var pos = center ? at - new Vector2(w / 2, 0) : at;
            DrawString(Font, pos + Vector2.One, text, HorizontalAlignment.Left, -1, size, UiKit.Shadow);
            DrawString(Font, pos, text, HorizontalAlignment.Left, -1, size, colour);
        }
    }

    /// <summary>
    /// Shared by the HUD and the arena canvas for outlines, warnings and danger cues.
    /// </summary>
    private static readonly Color Ink = new("18232a"), Warn = new("ffb347"), Danger = new("ff6a4d");

    // ----- public seams for tests and cross-presenter reads --------------------------------------------

    public bool PartyOpen => _partyOpen;
    public bool RewardOpen => _rewardOpen;
    /// <summary>
    /// These read _arena, so they need _Ready to have run; PartySummary and RewardSummary return
    /// the raw signatures.
    /// </summary>
    public bool ArenaVisible => _arena.Visible;
    public string ArenaSummary => _arena.Summary;
    public string PartySummary => _partySignature;
    public string RewardSummary => _rewardSignature;
}
