/*
 * Draws the combat state the server streams: mob bodies, hit flashes, damage popups, and the local
 * player's health and stamina bars. Present merges each snapshot's targets by revision, records
 * when each mob's AI state changed, and queues flashes and popups for hits. Follow sets the camera
 * from the local player's position. _Process advances a local clock, decays the timed effects,
 * eases drawn positions toward simulated ones and requests a redraw. The dictionaries share target
 * ids as keys, and _Draw paints nothing until Follow has been called once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.Simulation.Combat;

namespace Quavenia.Client;

/// <summary>
/// The cave's fighting, seen: mobs, swings, hits. Presentation only — every outcome lives in the
/// simulation and arrives as the 30 Hz snapshots the server streams.
/// </summary>
[ScriptPath("res://Scripts/CombatView.cs")]
public partial class CombatView : Node2D
{
    /// <summary>
    /// Converts seconds on the local clock into simulation ticks for the telegraph bar; 0.5 s into
    /// a 30-tick wind-up gives 0.5 * 30 / 30, a half-filled bar.
    /// </summary>
    private const double SimulationHz = 30.0;

    /// <summary>
    /// Latest accepted state per target id; Present replaces an entry only with an equal or newer
    /// revision.
    /// </summary>
    private readonly Dictionary<string, CombatTargetState> _targets = new(StringComparer.Ordinal);
    /// <summary>
    /// Position actually drawn per target, eased toward the simulated position each frame.
    /// </summary>
    private readonly Dictionary<string, Vector2> _shown = new(StringComparer.Ordinal);
    /// <summary>
    /// Value of _clock when a target's AI state or state tick last changed, used to time the
    /// telegraph bar.
    /// </summary>
    private readonly Dictionary<string, double> _stateSince = new(StringComparer.Ordinal);
    /// <summary>
    /// Seconds of white hit flash left per target; an entry is removed once it runs out.
    /// </summary>
    private readonly Dictionary<string, float> _flash = new(StringComparer.Ordinal);
    private readonly List<Popup> _popups = new();
    /// <summary>
    /// _clock is the sum of _Process deltas, not wall time.
    /// </summary>
    private double _cameraX, _clock;
    /// <summary>
    /// _playerHurt holds the seconds left of the red screen wash.
    /// </summary>
    private float _cameraY, _playerX, _playerY, _playerHurt;
    private bool _hasCamera;

    /// <summary>
    /// Reduced motion is on only when the variable is exactly "1".
    /// </summary>
    public bool ReducedMotion { get; set; } = System.Environment.GetEnvironmentVariable("QUAVENIA_REDUCED_MOTION") == "1";

    /// <summary>The local stamina bar's (current, maximum) — shown only below full.</summary>
    public (int Current, int Maximum)? LocalStamina { get; set; }

    /// <summary>The local body's (current, maximum, downed) — a bar appears once the player
    /// has taken a hit or been knocked out, styled like the stamina bar but red, above it.</summary>
    public (int Current, int Maximum, bool Downed)? LocalHealth { get; set; }

    public IReadOnlyDictionary<string, CombatTargetState> Targets => _targets;

    /// <summary>One look per mob family — name, elite flag, scale, and skin — built once from
    /// the loaded catalog.</summary>
    private static readonly Dictionary<string, MobLook> MobLooks = BuildMobLooks();

    /// <summary>
    /// A floating number whose X stays fixed while Y rises; it is dropped after 0.9 s.
    /// </summary>
    private sealed class Popup
    {
        public readonly string Text;
        public readonly double X;
        public double Y;
        public readonly Color Color;
        public float Age;

        public Popup(string text, double x, double y, Color color)
        {
            Text = text;
            X = x;
            Y = y;
            Color = color;
        }
    }

    private sealed record MobLook(string Name, bool Elite, float Scale, Color Skin);

    public void Present(CombatSnapshotMessage snapshot)
    {
        // An empty target list leaves the known targets in place instead of clearing them.
        if (snapshot.Targets.Length != 0)
        {
            // Ids missing from the snapshot are dropped; ToArray copies the keys so removing while
            // iterating is allowed.
            foreach (string id in _targets.Keys.Where(id => snapshot.Targets.All(t => t.TargetId != id)).ToArray())
            {
                _targets.Remove(id);
                _shown.Remove(id);
                _stateSince.Remove(id);
            }
        }

        foreach (CombatTargetState target in snapshot.Targets)
        {
            // A target already known is updated only if its revision is not older, so a late
            // snapshot cannot roll a mob back.
            if (!_targets.TryGetValue(target.TargetId, out CombatTargetState? previous) || target.Revision >= previous.Revision)
            {
                // A new state or state tick restarts the timer behind the telegraph bar.
                if (previous == null || previous.AiState != target.AiState || previous.StateTick != target.StateTick)
                    _stateSince[target.TargetId] = _clock;
                // A target seen for the first time also appears at once at its position instead of
                // easing in.
                if (previous == null || previous.Defeated != target.Defeated)
                    _shown[target.TargetId] = Pixels(target); // defeat sets, never slides across the cave
                _targets[target.TargetId] = target;
            }
        }

        foreach (CombatHitNotice hit in snapshot.Hits)
        {
            // Hits on targets this view does not know are skipped.
            if (!_targets.TryGetValue(hit.TargetId, out CombatTargetState? target))
                continue;
            if (!ReducedMotion)
                _flash[hit.TargetId] = 0.18f;
            // The popup sits 22 px above the simulated position, not the eased one; a killing blow
            // of 12 reads "12!" in orange.
            _popups.Add(new Popup(
                hit.Defeated ? $"{hit.Damage}!" : hit.Damage.ToString(),
                target.XMicroPixels / 1_000_000.0,
                target.YMicroPixels / 1_000_000.0 - 22,
                hit.Defeated ? new Color(1, 0.45f, 0.3f) : new Color(1, 0.95f, 0.6f)));
        }
    }

    /// <summary>A mob struck the local player: a damage (or dodge) popup over the player, and a
    /// brief red wash on a real hit unless reduced motion is on.</summary>
    public void LocalPlayerHit(int damage, bool dodged)
    {
        // The popup is placed 26 px above the player's last followed position.
        _popups.Add(new Popup(dodged ? "Dodged" : $"-{damage}", _playerX, _playerY - 26,
            dodged ? new Color(0.6f, 0.9f, 1) : new Color(1, 0.35f, 0.3f)));
        if (!dodged && !ReducedMotion)
            _playerHurt = 0.25f;
    }

    public void Follow(FixedVector2 position)
    {
        _cameraX = position.XMicroPixels / 1_000_000.0;
        // Camera X is the player's X; the vertical offset comes from the shared world projection.
        _cameraY = WorldProjection.CameraVerticalOffset(position);
        _playerX = (float)_cameraX;
        _playerY = (float)(position.YMicroPixels / 1_000_000.0);
        _hasCamera = true;
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        _playerHurt = Math.Max(0, _playerHurt - (float)delta);
        foreach (string id in _flash.Keys.ToArray())
        {
            // Counts each flash down in place and removes it at zero or below, so the 0.18 s flash
            // lasts about that long.
            if ((_flash[id] -= (float)delta) <= 0)
                _flash.Remove(id);
        }

        // Walking backwards keeps RemoveAt from skipping the next popup.
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            _popups[i].Age += (float)delta;
            // Popups rise 18 px per second unless reduced motion is on.
            if (!ReducedMotion)
                _popups[i].Y -= delta * 18;
            if (_popups[i].Age > 0.9f)
                _popups.RemoveAt(i);
        }

        // Frame-rate based easing: at 60 fps a delta of about 0.0167 gives 0.27 of the gap per
        // frame, and any delta of 0.0625 s or more snaps straight to the target.
        float ease = (float)Math.Min(1.0, delta * 16);
        foreach ((string id, CombatTargetState target) in _targets)
            _shown[id] = _shown.TryGetValue(id, out Vector2 shown) ? shown.Lerp(Pixels(target), ease) : Pixels(target);
        QueueRedraw();
    }

    /// <summary>
    /// Simulation positions are in micro-pixels, one million per pixel.
    /// </summary>
    private static Vector2 Pixels(CombatTargetState target) =>
        new((float)(target.XMicroPixels / 1_000_000.0), (float)(target.YMicroPixels / 1_000_000.0));

    /// <summary>
    /// The camera's X maps to screen x 320 and vertical positions are offset by 300 minus the
    /// camera offset, rounded to whole pixels; a mob 5 px right of the camera lands at x 325.
    /// </summary>
    private Vector2 Screen(double x, double y) =>
        new(Mathf.Round(320 + (float)(x - _cameraX)), Mathf.Round(300 + (float)y - _cameraY));

    /// <summary>Name, elite flag, scale, and skin per catalog family: elites drawn larger,
    /// swarm members smaller, the rest at full size.</summary>
    private static Dictionary<string, MobLook> BuildMobLooks()
    {
        // the known families' skins; any other family falls back to the default green
        var skins = new Dictionary<string, Color>
        {
            ["reed_crawler"] = new(0.25f, 0.55f, 0.50f),
            ["mire_snapper"] = new(0.42f, 0.40f, 0.20f),
            ["flood_lurker"] = new(0.25f, 0.35f, 0.60f),
            ["brine_matriarch"] = new(0.55f, 0.28f, 0.45f),
        };
        // Families are keyed by id across all realms, so a later family with the same id replaces
        // an earlier one; elites scale 1.5, the swarm role 0.8.
        var looks = new Dictionary<string, MobLook>();
        foreach (RealmMobs realm in MobCatalog.LoadDefault().Realms)
        foreach (MobFamily family in realm.Families)
            looks[family.Id] = new MobLook(family.Name, family.IsElite, family.IsElite ? 1.5f : family.Role == "swarm" ? 0.8f : 1.0f,
                skins.GetValueOrDefault(family.Id, new Color(0.28f, 0.45f, 0.22f)));
        return looks;
    }

    public override void _Draw()
    {
        if (!_hasCamera)
            return;
        foreach (CombatTargetState target in _targets.Values)
        {
            // Falls back to the simulated position if no eased position exists.
            Vector2 pixels = _shown.GetValueOrDefault(target.TargetId, Pixels(target));
            Vector2 point = Screen(pixels.X, pixels.Y);
            bool flashing = _flash.ContainsKey(target.TargetId);
            if (target.Defeated)
            {
                // defeated: a low, flat remains on the ground
                DrawRect(new Rect2(point.X - 10, point.Y + 8, 20, 6), new Color(0.25f, 0.3f, 0.2f, 0.8f));
                continue;
            }

            // Boss kinds are not drawn here.
            if (BossStageView.IsBossKind(target.Kind))
                continue;

            // A mob counts as aggressive with any non-empty AI state, or always for the
            // cave_goblin kind.
            bool aggressive = target.AiState != "" || target.Kind == "cave_goblin";
            MobLooks.TryGetValue(target.Kind, out MobLook? look);
            float scale = look?.Scale ?? 1;
            // Scaled mobs are drawn around the origin under a transform centred on the mob; the
            // transform is reset after the HP bar.
            if (scale != 1)
            {
                DrawSetTransform(point, 0, new Vector2(scale, scale));
                point = Vector2.Zero;
            }
            // With no recorded change time the age is zero.
            double stateAge = _clock - _stateSince.GetValueOrDefault(target.TargetId, _clock);
            bool telegraph = target.AiState == "Telegraph";
            // Colour priority: hit flash white, then red while telegraphing, then the family skin;
            // non-aggressive mobs use a fixed lighter green.
            Color bodyColor = flashing
                ? new Color(1, 1, 1)
                : aggressive ? telegraph ? new Color(0.75f, 0.35f, 0.25f) : look?.Skin ?? new Color(0.28f, 0.45f, 0.22f) : new Color(0.36f, 0.55f, 0.28f);

            // body + head + ears + eyes
            DrawRect(new Rect2(point.X - 8, point.Y - 2, 16, 16), flashing ? bodyColor : aggressive ? new Color(0.3f, 0.22f, 0.2f) : new Color(0.35f, 0.25f, 0.16f));
            DrawRect(new Rect2(point.X - 7, point.Y - 14, 14, 12), bodyColor);
            DrawRect(new Rect2(point.X - 10, point.Y - 12, 3, 4), bodyColor);
            DrawRect(new Rect2(point.X + 7, point.Y - 12, 3, 4), bodyColor);
            Color eyes = aggressive ? new Color(1, 0.25f, 0.2f) : new Color(0.95f, 0.85f, 0.2f);
            DrawRect(new Rect2(point.X - 4, point.Y - 10, 2, 2), eyes);
            DrawRect(new Rect2(point.X + 2, point.Y - 10, 2, 2), eyes);
            if (aggressive)
            {
                // the arm: raised while telegraphing, thrust out while attacking, lowered otherwise
                int side = target.Facing < 0 ? -1 : 1;
                // The side chooses which way the arm reaches; a negative facing means left.
                Rect2 arm = target.AiState switch
                {
                    "Telegraph" => new Rect2(point + new Vector2(side > 0 ? 4 : -8, -24), new Vector2(4, 14)),
                    "Attack" => new Rect2(point + new Vector2(side > 0 ? 8 : -22, -2), new Vector2(14, 4)),
                    _ => new Rect2(point + new Vector2(side > 0 ? 8 : -12, -4), new Vector2(4, 10)),
                };
                DrawRect(arm, new Color(0.45f, 0.3f, 0.18f));
                if (target.AiState == "Detect")
                    DrawString(ThemeDB.FallbackFont, point + new Vector2(-3, -26), "!", HorizontalAlignment.Left, -1, 12, new Color(1, 0.9f, 0.3f));
                if (telegraph)
                {
                    // the wind-up: a warning mark and a bar filling toward the strike
                    float t = target.TelegraphTicks <= 0 ? 1 : (float)Math.Clamp(stateAge * SimulationHz / target.TelegraphTicks, 0, 1);
                    DrawString(ThemeDB.FallbackFont, point + new Vector2(-3, -28), "!", HorizontalAlignment.Left, -1, 14, new Color(1, 0.25f, 0.2f));
                    DrawRect(new Rect2(point + new Vector2(-12, -18), new Vector2(24, 2)), new Color(0, 0, 0, 0.6f));
                    DrawRect(new Rect2(point + new Vector2(-12, -18), new Vector2(24 * t, 2)), new Color(1, 0.3f, 0.2f));
                }
                if (target.AiState == "Attack" && !ReducedMotion) // the swing
                    DrawArc(point + new Vector2(side * 6, 0), 24, side > 0 ? -1.2f : Mathf.Pi - 0.6f, side > 0 ? 0.6f : Mathf.Pi + 1.2f, 10, new Color(1, 0.85f, 0.6f, 0.8f), 2);
            }

            // HP bar
            float ratio = target.MaximumHealth <= 0 ? 0 : Math.Clamp((float)target.Health / target.MaximumHealth, 0, 1);
            // The bar is 24 px wide and fills by health over maximum health, clamped, and stays
            // empty when the maximum is zero or less.
            DrawRect(new Rect2(point.X - 12, point.Y - 22, 24, 3), new Color(0, 0, 0, 0.7f));
            DrawRect(new Rect2(point.X - 12, point.Y - 22, 24 * ratio, 3), new Color(0.85f, 0.2f, 0.18f));
            // Elites get a gold frame and an "ELITE" label; other known families show their name
            // only while aggressive.
            if (look != null && look.Elite)
            {
                DrawRect(new Rect2(point.X - 13, point.Y - 23, 26, 5), new Color(1f, 0.82f, 0.25f), false, 1);
                DrawString(ThemeDB.FallbackFont, point + new Vector2(-14, -30), "ELITE " + look.Name, HorizontalAlignment.Left, -1, 9, new Color(1f, 0.85f, 0.35f));
            }
            else
            if (look != null && aggressive)
                DrawString(ThemeDB.FallbackFont, point + new Vector2(-14, -26), look.Name, HorizontalAlignment.Left, -1, 8, new Color(0.9f, 0.9f, 0.85f, 0.85f));
            if (scale != 1)
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        // The wash starts at alpha 0.25 * 0.35, about 0.09, and fades as _playerHurt counts down.
        if (_playerHurt > 0)
            DrawRect(new Rect2(0, 0, 640, 360), new Color(1, 0, 0, _playerHurt * 0.35f));
        // Health shows only while below maximum or downed; x 308 centres the 24 px bar on screen x
        // 320, 14 px below the player.
        if (LocalHealth is (int hp, int hpMax, bool downed) && hpMax > 0 && (hp < hpMax || downed))
        {
            Vector2 hpBar = new(308, Mathf.Round(300 + _playerY - _cameraY + 14));
            DrawRect(new Rect2(hpBar, new Vector2(24, 3)), new Color(0, 0, 0, 0.7f));
            DrawRect(new Rect2(hpBar, new Vector2(24f * hp / hpMax, 3)), new Color(0.9f, 0.2f, 0.2f));
            if (downed)
                DrawString(ThemeDB.FallbackFont, new Vector2(0, 150), "Defeated — respawning…", HorizontalAlignment.Center, 640, 16, new Color(1f, 0.85f, 0.8f));
        }
        // Stamina sits 4 px below the health bar slot and shows only while below maximum.
        if (LocalStamina is (int sta, int staMax) && sta < staMax && staMax > 0)
        {
            Vector2 bar = new(308, Mathf.Round(300 + _playerY - _cameraY + 18));
            DrawRect(new Rect2(bar, new Vector2(24, 3)), new Color(0, 0, 0, 0.7f));
            DrawRect(new Rect2(bar, new Vector2(24f * sta / staMax, 3)), new Color(0.35f, 0.8f, 0.3f));
        }

        foreach (Popup popup in _popups)
        {
            // Alpha stays 1 until about 0.15 s and would reach 0 near 0.92 s; popups are removed
            // at 0.9 s, when alpha is about 0.03.
            float alpha = Math.Clamp(1.2f - popup.Age * 1.3f, 0, 1);
            // The text is centred in a 40 px box starting 20 px left of the popup's point.
            DrawString(ThemeDB.FallbackFont, Screen(popup.X, popup.Y) + new Vector2(-20, 0), popup.Text, HorizontalAlignment.Center, 40, 11,
                popup.Color with { A = alpha });
        }
    }
}
