/*
 * Draws the active hazard from a HazardStateMessage over the world: flood water, molten pools or
 * tornado funnels. Present caches the state and camera position, ScreenX and ScreenY turn
 * milli-unit world coordinates into screen pixels against that camera, and _Draw picks the effect
 * from the twist name and phase. _Process advances a shared clock that animates the surface
 * ripples and the funnel sway.
 */
using System;
using System.Collections.Generic;
using Godot;
using Quavenia.Protocol;
using Quavenia.Simulation;

namespace Quavenia.Client;

public partial class HazardView : Node2D
{
    double _cameraX;
    float _cameraY;
    float _time;
    HazardStateMessage? _state;

    public bool ReducedMotion { get; set; }

    public void Present(FixedVector2 position, HazardStateMessage state)
    {
        _state = state;
        // Converts micro-pixels to pixels, so 3_200_000 gives a camera X of 3.2.
        _cameraX = position.XMicroPixels / 1_000_000.0;
        _cameraY = WorldProjection.CameraVerticalOffset(position);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // With ReducedMotion the clock stays frozen, so ripples and funnels are drawn still.
        if (!ReducedMotion) _time += (float)delta;
        // Redraws every frame while a state is held, so the animation keeps moving without a new
        // Present call.
        if (_state is not null) QueueRedraw();
    }

    /// <summary>
    /// Uses 16 pixels per world unit, centred at 320, so xMilli 2_000 with camera X 0 lands at 352.
    /// </summary>
    float ScreenX(long xMilli) => (float)(xMilli / 1_000.0 * 16.0 - _cameraX + 320.0);
    float ScreenY(long yMilli) => (float)(yMilli / 1_000.0 * 16.0 + 300.0 - _cameraY);

    public override void _Draw()
    {
        if (_state is not { } state) return;
        switch (state.Twist)
        {
            case "flash_floods" when state.Phase is >= 2 and <= 4:
                DrawWater(0, 640, ScreenY(state.SurfaceYMilli), new Color(0.20f, 0.45f, 0.75f, 0.45f), new Color(0.75f, 0.90f, 1.00f, 0.9f));
                break;
            case "molten_surface" when state.Phase is >= 2 and <= 4:
                // Reads bounds as left/right pairs clamped to 0..640, and skips an unpaired last
                // value.
                for (var i = 0; i + 1 < state.PoolBounds.Count; i += 2)
                    DrawWater(Mathf.Max(0, ScreenX(state.PoolBounds[i])), Mathf.Min(640, ScreenX(state.PoolBounds[i + 1])), ScreenY(state.SurfaceYMilli), new Color(0.90f, 0.35f, 0.10f, 0.6f), new Color(1.0f, 0.85f, 0.4f, 0.95f), 90);
                break;
            case "tornadoes":
                foreach (var twister in state.Twisters) DrawFunnel(ScreenX(twister.XMilli), twister.Forming);
                break;
        }
    }

    void DrawWater(float left, float right, float surfaceY, Color fill, Color line, float depth = 400)
    {
        if (right <= left) return;
        // Clamps the surface to the range -50..410 pixels.
        var water = Mathf.Clamp(surfaceY, -50f, 410f);
        DrawRect(new Rect2(left, water, right - left, depth), fill);
        // Starts the 45-degree hatch lines depth pixels to the left so they cover the whole
        // rectangle, and cuts each one at the left and right edges.
        for (var x = left - depth; x < right; x += 12)
            DrawLine(new Vector2(Math.Max(left, x), water + (x < left ? left - x : 0)), new Vector2(Math.Min(right, x + depth), water + (x + depth > right ? right - x : depth)), new Color(line.R, line.G, line.B, 0.25f));
        var points = new List<Vector2>();
        // Samples the surface every 4 pixels with a 2-pixel sine ripple.
        for (float x = left; x <= right; x += 4) points.Add(new Vector2(x, water + Mathf.Sin(x * 0.12f + _time * 3f) * 2f));
        if (points.Count > 1) DrawPolyline(points.ToArray(), line, 2);
    }

    void DrawFunnel(float centreX, bool forming)
    {
        var bottom = 300f - _cameraY;
        var intensity = forming ? 0.35f : 0.75f;
        for (var i = 0; i < 8; i++)
        {
            // Stacks eight bars 14 pixels apart upward from the ground line, each wider than the
            // last; forming funnels are narrower, fainter and thinner.
            var y = bottom - i * 14;
            var half = (forming ? 3 : 5) + i * (forming ? 1.6f : 3.2f);
            var sway = Mathf.Sin(_time * 5 + i) * 3;
            DrawLine(new Vector2(centreX - half + sway, y), new Vector2(centreX + half + sway, y), new Color(0.85f, 0.88f, 0.92f, intensity), forming ? 1 : 2);
        }
    }
}
