/*
 * Draws each boss in the latest boss state as a stack of alternating rectangles with an eye and a
 * name, plus an attack zone whose shape is chosen by the boss's Shape string. Present stores the
 * snapshot, the target positions and the two timestamps, and turns the camera position into
 * pixels. _Process then advances local time and keeps asking for redraws while any boss is listed.
 * _Draw walks the bosses and skips those whose target is missing or defeated. The telegraph fill
 * is extrapolated from the server tick at 30 ticks per second, so it keeps moving between
 * messages.
 */
using Godot;
using System.Linq;
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.Simulation.Boss;

namespace Quavenia.Client;

/// <summary>
/// Draws the bosses of the boss room: their sectioned bodies and the
/// telegraphed attack zones, which fill in as the attack approaches.
/// </summary>
public partial class BossStageView : Node2D
{
    /// <summary>
    /// Built once from the default catalog and keyed by boss id as (half width, half height, tone);
    /// ids not in the switch get grey, and ToDictionary throws if the catalog repeats an id.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (float, float, Color)> Looks =
        BossCatalog.LoadDefault().Bosses.ToDictionary(
            b => b.Id,
            b => ((float)b.HalfWidthPixels, (float)b.HalfHeightPixels, b.Id switch
        {
            "bell_keeper" => new Color(0.55f, 0.5f, 0.3f),
            "mother_brine" => new Color(0.3f, 0.5f, 0.45f),
            "lantern_drowned" => new Color(0.55f, 0.55f, 0.35f),
            "undertow_king" => new Color(0.25f, 0.35f, 0.6f),
            _ => new Color(0.4f, 0.4f, 0.4f)
        }));

    private double _cameraX;
    private float _cameraY;
    private BossStateMessage? _state;
    private System.Collections.Generic.IReadOnlyDictionary<string, CombatTargetState> _targets =
        new System.Collections.Generic.Dictionary<string, CombatTargetState>(System.StringComparer.Ordinal);
    /// <summary>
    /// Both are in seconds on the caller's clock; _now is reset by Present and advanced by _Process
    /// in between, which is what lets EstimatedTick run ahead of the last snapshot.
    /// </summary>
    private double _receivedAt;
    private double _now;
    /// <summary>Accessibility preference for reduced motion.</summary>
    public bool ReducedMotion { get; set; }

    /// <summary>Accepts the authored boss presenter's visual snapshot for this frame.</summary>
    public void Present(FixedVector2 position,
        BossStateMessage state,
        System.Collections.Generic.IReadOnlyDictionary<string, CombatTargetState> targets,
        double receivedAtSeconds,
        double nowSeconds)
    {
        _state = state;
        _targets = targets;
        _receivedAt = receivedAtSeconds;
        _now = nowSeconds;
        // Micro-pixels to pixels, e.g. 12_500_000 becomes 12.5.
        _cameraX = position.XMicroPixels / 1_000_000.0;
        _cameraY = WorldProjection.CameraVerticalOffset(position);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _now += delta;
        // Keep redrawing while a telegraph is filling in.
        if (_state?.Bosses is { Count: > 0 })
        {
            QueueRedraw();
        }
    }

    /// <summary>
    /// Puts the camera at screen (320, 300); e.g. world x 100 with camera x 80 lands at screen x
    /// 340.
    /// </summary>
    private float Sx(double x) => (float)(320 + x - _cameraX);
    private float Sy(double y) => (float)(300 + y - _cameraY);
    /// <summary>
    /// Server tick plus the seconds since receipt at 30 ticks per second, e.g. tick 900 received at
    /// 10.0 s and drawn at 10.5 s gives 915.
    /// </summary>
    private double EstimatedTick => _state is null
        ? 0
        : _state.ServerTick + ((_now - _receivedAt) * 30);

    public override void _Draw()
    {
        if (_state is null)
        {
            return;
        }

        foreach (var boss in _state.Bosses)
        {
            if (!_targets.TryGetValue(boss.TargetId, out var target) || target.Defeated)
            {
                continue;
            }

            // Both the zone and the body follow the target's position, and the zone is drawn first
            // so the body covers it.
            double cx = target.XMicroPixels / 1_000_000.0;
            double cy = target.YMicroPixels / 1_000_000.0;
            DrawTelegraph(boss, cx, cy);
            DrawBody(boss, cx, cy);
        }
    }

    private void DrawBody(BossView boss, double cx, double cy)
    {
        // Ids missing from Looks fall back to a 24 by 30 half-size box.
        var look = BossSize(boss.BossId);
        float hw = look.Item1;
        float hh = look.Item2;
        // While telegraphing, the body is tinted a quarter of the way toward red.
        float flash = boss.State == "Telegraph" ? 0.25f : 0f;
        var tone = BossTone(boss.BossId);
        var color = tone.Lerp(new Color(1f, 0.4f, 0.3f), flash);

        float left = Sx(cx) - hw;
        float top = Sy(cy) - hh;

        // The body is stacked sections rather than a smooth sprite.
        int sections = Mathf.Max(1, boss.SectionCount);
        // Max(1, ...) avoids dividing by zero; e.g. half height 30 with 3 sections gives 20 px
        // bands, odd bands widened 4 px on each side, each 1 px short to leave a seam.
        float sectionHeight = hh * 2f / sections;
        for (int i = 0; i < sections; i++)
        {
            float indent = i % 2 == 0 ? 0f : 4f;
            var rect = new Rect2(left - indent, top + (sectionHeight * i), hw * 2f + (indent * 2f), sectionHeight - 1f);
            DrawRect(rect, i % 2 == 0 ? color : color.Darkened(0.2f));
            DrawRect(rect, new Color(0f, 0f, 0f, 0.5f), false, 1f);
        }

        // An eye so the boss reads as facing its target. Always the facing side.
        float eyeX = boss.Facing > 0 ? left + (hw * 2f) - 8f : left + 4f;
        DrawRect(new Rect2(eyeX, top + (hh * 0.35f), 4f, 4f), new Color(1f, 0.85f, 0.3f));
        DrawRect(new Rect2(eyeX, top + (hh * 0.35f) + 8f, 4f, 4f), new Color(1f, 0.85f, 0.3f));

        DrawString(ThemeDB.FallbackFont, new Vector2(left, top - 8f),
            boss.Kind == "cataclysm" ? $"CATACLYSM  {boss.Name}" : boss.Name,
            fontSize: 10, modulate: new Color(1f, 0.9f, 0.6f));
    }

    private void DrawTelegraph(BossView boss, double cx, double cy)
    {
        // An empty shape means no attack zone is drawn.
        if (boss.Shape.Length == 0)
        {
            return;
        }

        float hh = BossSize(boss.BossId).Item2;
        // Fill runs 0 to 1 across the telegraph window, e.g. state tick 900, 30 telegraph ticks
        // and estimated tick 915 give 0.5; a window of zero or less counts as full.
        float fill = boss.TelegraphTicks <= 0
            ? 1f
            : (float)Mathf.Clamp((EstimatedTick - boss.StateTick) / boss.TelegraphTicks, 0, 1);
        // Active telegraphs are the hot threat zone; telegraphs fill in.
        bool hot = boss.State == "Active";
        // Active zones are a fixed 0.75 alpha; otherwise alpha rises from 0.18 to 0.38 as fill
        // grows.
        var lethal = new Color(1f, 0.25f, 0.2f, hot ? 0.75f : 0.18f + (0.2f * fill));
        var edge = new Color(1f, 0.85f, 0.6f, 0.95f);

        // Anchor arenas on the bottom of the boss's box.
        float floor = Sy(cy) + hh;

        switch (boss.Shape)
        {
            case "circle":
                // Translucent disc, outline, then an inner disc whose radius grows with fill.
                DrawCircle(new Vector2(Sx(boss.AimX), Sy(boss.AimY)), (float)boss.Radius, lethal);
                DrawArc(new Vector2(Sx(boss.AimX), Sy(boss.AimY)), (float)boss.Radius, 0, Mathf.Tau, 32, edge, 2);
                DrawCircle(new Vector2(Sx(boss.AimX), Sy(boss.AimY)), boss.Radius * fill, new Color(1, 0.25f, 0.2f, 0.35f));
                Label(boss, Sx(boss.AimX), Sy(boss.AimY) - (float)boss.Radius - 6);
                break;

            case "rain":
                // One circle per point; the label goes only on the first point and is skipped when
                // there are none.
                foreach (var point in boss.RainPoints)
                {
                    DrawCircle(new Vector2(Sx(point.X), Sy(point.Y)), (float)boss.Radius, lethal);
                    DrawArc(new Vector2(Sx(point.X), Sy(point.Y)), (float)boss.Radius, 0, Mathf.Tau, 24, edge, 2);
                    DrawCircle(new Vector2(Sx(point.X), Sy(point.Y)), boss.Radius * fill, new Color(1, 0.25f, 0.2f, 0.35f));
                }

                if (boss.RainPoints.Count > 0)
                {
                    Label(boss, Sx(boss.RainPoints[0].X), Sy(boss.RainPoints[0].Y) - (float)boss.Radius - 6);
                }

                break;

            case "band":
                // Two walls either side of the bell, converging on the centre.
                foreach (int side in new[] { -1, 1 })
                {
                    // Each wall is Band wide and its outer edge sits Radius from the aim point,
                    // e.g. aim at 320, Radius 100, Band 20 gives walls over 220 to 240 and 400 to
                    // 420.
                    float wallX = Sx(boss.AimX) + (side * (boss.Radius - boss.Band / 2f)) - (boss.Band / 2f);
                    var wall = new Rect2(wallX, floor - boss.Height, boss.Band, boss.Height);
                    DrawRect(wall, lethal);
                    DrawRect(wall, edge, false, 2);
                    // The fill rises from the floor toward the top of the wall.
                    DrawRect(new Rect2(wall.Position.X, wall.End.Y - (wall.Size.Y * fill), wall.Size.X, wall.Size.Y * fill),
                        new Color(1, 0.25f, 0.2f, 0.35f));
                }

                Label(boss, Sx(boss.AimX), floor - boss.Height - 10);
                break;

            case "sweep":
            {
                // The sweep reaches Reach pixels from the boss centre in the facing direction; the
                // fill grows from the rectangle's left edge whatever the facing.
                int extent = boss.Reach * boss.Facing;
                var sweep = new Rect2(boss.Facing > 0 ? Sx(cx) : Sx(cx) + extent, Sy(cy) - boss.HalfHeight,
                    Mathf.Abs(extent), boss.HalfHeight * 2);
                DrawRect(sweep, lethal);
                DrawRect(sweep, edge, false, 2);
                DrawRect(new Rect2(sweep.Position.X, sweep.Position.Y, sweep.Size.X * fill, sweep.Size.Y),
                    new Color(1, 0.25f, 0.2f, 0.35f));
                Label(boss, sweep.GetCenter().X, sweep.Position.Y - 6);
                break;
            }

            case "surge":
            {
                // Water covers the full 640 px width from SafeAbove pixels over the floor down to
                // screen y 360, in fixed screen coordinates rather than through Sx.
                float surfaceY = floor - boss.SafeAbove;
                var water = new Rect2(0, surfaceY, 640, 360 - surfaceY);
                DrawRect(water, lethal);
                DrawLine(new Vector2(0, surfaceY), new Vector2(640, surfaceY), edge, 2);
                // Caustic ripples, so rising water reads as motion not a flat box.
                for (int x = 0; x < 640; x += 14)
                {
                    DrawLine(new Vector2(x, surfaceY + 2), new Vector2(x + 10, surfaceY + 12),
                        new Color(1, 0.85f, 0.6f, 0.4f), 1);
                }

                Label(boss, 320, surfaceY - 6);
                break;
            }
        }
    }

    private void Label(BossView boss, float x, float y)
    {
        // The hint follows the shape: band and surge say jump, sweep says move away, all others
        // say move; the text starts 40 px left of the given point.
        string text = Pretty(boss.Attack) + (boss.Shape is "band" or "surge" ? " - jump"
            : boss.Shape is "sweep" ? " - move away" : " - move");
        DrawString(ThemeDB.FallbackFont, new Vector2(x - 40, y), "! " + text,
            fontSize: 10, modulate: new Color(1f, 0.9f, 0.6f));
    }

    /// <summary>
    /// Capitalises each underscore-separated word, e.g. "tidal_slam" becomes "Tidal Slam"; empty
    /// pieces stay empty, so a doubled underscore gives a double space.
    /// </summary>
    private static string Pretty(string id) => string.Join(' ', id.Split('_').Select(w => w.Length == 0 ? w
        : char.ToUpperInvariant(w[0]) + w[1..]));

    private static (float, float) BossSize(string id)
        => Looks.TryGetValue(id, out var look) ? (look.Item1, look.Item2) : (24f, 30f);

    /// <summary>
    /// Same grey as the catalog default when the id is unknown.
    /// </summary>
    private static Color BossTone(string id)
        => Looks.TryGetValue(id, out var look) ? look.Item3 : new Color(0.4f, 0.4f, 0.4f);

    /// <summary>Whether this clash-target kind is one this view knows how to draw.</summary>
    public static bool IsBossKind(string kind) => Looks.ContainsKey(kind);
}
