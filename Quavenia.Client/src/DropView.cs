/*
 * Keeps a client-side copy of ground drops keyed by id, reconciled with each WorldDropSnapshot in
 * Present, plus a short list of pickup texts added by PickedUp. Follow records the camera and
 * player position. _Process eases each drop toward its reported spot, advances the bob phases,
 * ages the popups and asks for a redraw. _Draw draws everything relative to the camera and draws
 * nothing until Follow has run once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client;

// Ground drops and the little floats when something lands in the pack.
public partial class DropView : Node2D
{
    // A drop is drawn near where it landed and is glided toward the reported spot, so a
    // new snapshot reads as movement rather than teleporting.
    sealed class Shown
    {
        public WorldDropView View;
        public Vector2 Position;
        public float Phase;
        public Shown(WorldDropView view)
        {
            View = view;
            // A newly seen drop starts exactly at its reported spot, so it does not glide in.
            Position = new Vector2(view.X, view.Y);
            // The random starting phase, about 0 to 2π, keeps nearby drops from bobbing in unison.
            Phase = GD.Randf() * 6.28f;
        }
    }

    sealed class Popup
    {
        public readonly string Text;
        /// <summary>
        /// Offset is measured from the player's screen anchor, and Age is counted in seconds.
        /// </summary>
        public Vector2 Offset;
        public float Age;
        public Popup(string text, Vector2 offset) { Text = text; Offset = offset; }
    }

    readonly Dictionary<Guid, Shown> _drops = new();
    readonly List<Popup> _popups = new();

    double _cameraX;
    float _cameraY;
    float _playerY;
    bool _hasCamera;

    public int Count => _drops.Count;

    public void Present(WorldDropSnapshot snapshot)
    {
        var live = snapshot.Drops.Select(d => d.Id).ToHashSet();
        // The ids are copied with ToArray so that removing from the dictionary does not disturb
        // its own enumeration.
        foreach (var id in _drops.Keys.Where(id => !live.Contains(id)).ToArray()) _drops.Remove(id);

        foreach (var drop in snapshot.Drops)
        {
            // For a known drop only View is replaced, keeping Position and Phase, so the glide
            // continues from where the drop is drawn.
            if (_drops.TryGetValue(drop.Id, out var shown)) shown.View = drop;
            else _drops.Add(drop.Id, new Shown(drop));
        }
    }

    public void PickedUp(string item, int quantity)
    {
        // Each new popup starts 10 px higher for every popup still alive. With two alive, the new
        // one starts at -30 - 20 = -50.
        _popups.Add(new Popup($"+{quantity} {ItemIcons.Name(item)}",
            new Vector2(0, -30 - _popups.Count * 10)));
    }

    public void Follow(FixedVector2 position)
    {
        // There are 1,000,000 micro-pixels per pixel.
        _cameraX = position.XMicroPixels / 1_000_000.0;
        _cameraY = WorldProjection.CameraVerticalOffset(position);
        _playerY = (float)(position.YMicroPixels / 1_000_000.0);
        _hasCamera = true;
    }

    public override void _Process(double delta)
    {
        // Each frame moves a drop 14·delta of its remaining distance, capped at 1. At 60 fps that
        // is about 0.23 per frame, and any frame of 1/14 s or longer snaps the drop into place.
        var glide = (float)Math.Min(1, delta * 14);
        foreach (var shown in _drops.Values)
        {
            shown.Position = shown.Position.Lerp(new Vector2(shown.View.X, shown.View.Y), glide);
            shown.Phase += (float)delta * 3f;
        }

        // The loop runs backwards so RemoveAt does not skip an entry. Popups rise 14 px/s and are
        // removed after 1.4 s.
        for (var i = _popups.Count - 1; i >= 0; i--)
        {
            _popups[i].Age += (float)delta;
            _popups[i].Offset += new Vector2(0, -(float)delta * 14f);
            if (_popups[i].Age > 1.4f) _popups.RemoveAt(i);
        }

        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_hasCamera) return;

        foreach (var shown in _drops.Values)
        {
            // The camera point maps to screen (320, 300). The X difference is taken in double
            // before narrowing, the bob is 1.2 px, and both axes are rounded to whole pixels.
            var screen = new Vector2(Mathf.Round(320f + (float)(shown.Position.X - _cameraX)),
                Mathf.Round(300f + shown.Position.Y - _cameraY + Mathf.Sin(shown.Phase) * 1.2f));
            DrawTextureRect(ItemIcons.For(shown.View.Item),
                new Rect2(screen - new Vector2(6, 6), new Vector2(12, 12)), false);
            // A quantity label is drawn only for stacks larger than one.
            if (shown.View.Quantity > 1)
                DrawString(ThemeDB.FallbackFont, screen + new Vector2(3, 7), shown.View.Quantity.ToString(),
                    modulate: new Color(1f, 1f, 1f, 0.9f), fontSize: 8);
        }

        foreach (var popup in _popups)
        {
            // Alpha stays at 1 for the first 0.4 s and then fades linearly to 0 at 1.4 s. At Age
            // 0.9, for example, alpha is 0.5.
            var alpha = Math.Clamp(1.4f - popup.Age, 0f, 1f);
            // Popups are anchored at the player's height and centred in a 60 px box that starts 30
            // px left of the screen's middle.
            DrawString(ThemeDB.FallbackFont,
                new Vector2(320, 300 + _playerY - _cameraY) + popup.Offset + new Vector2(-30, 0),
                popup.Text, HorizontalAlignment.Center, 60, 10,
                new Color(1f, 0.9f, 0.55f, alpha));
        }
    }
}
