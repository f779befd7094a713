using Godot;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>The small tool cursor plus its information. While gameplay owns the mouse,
/// Godot's hardware cursor is hidden and the cursor sprite is the pointer. The mode in
/// hand rides along and the badge shows whether the target is actionable. A click gets
/// an answer: a gold pulse where the verb was accepted, a red shake where it wasn't
/// (a given reason lingers a beat).</summary>
public partial class CursorView : CanvasLayer
{
    const float PulseSeconds = 0.18f, ShakeSeconds = 0.28f, ReasonSeconds = 1.6f;

    HoverHint _hint = HoverHint.None;
    Node2D _root;
    Sprite2D _cursor, _badge, _spark;
    Panel _tip;
    Label _tipText;
    float _pulse, _shake, _sparkTime = -1f, _reasonTime;
    string _reason;

    public HoverHint Hint => _hint;
    /// <summary>The tooltip text as currently shown (empty when hidden).</summary>
    public string TipText => _tip.Visible ? _tipText.Text : "";
    public int Accepted { get; private set; }
    public int Rejected { get; private set; }
    /// <summary>Deterministic-test seam: when set, it replaces the mouse position.</summary>
    public Vector2? ForcedPosition { get; set; }

    public override void _Ready()
    {
        // The high layer keeps the pointer above every other canvas layer.
        Layer = 128;
        _root = new Node2D();
        AddChild(_root);
        var set = UiKit.Texture("ui_cursors");
        _cursor = new Sprite2D { Texture = set, Hframes = 10, Centered = false, Offset = new Vector2(-1f, -1f),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        _badge = new Sprite2D { Texture = set, Hframes = 10, Centered = false, Offset = new Vector2(-1f, -1f),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest, Visible = false };
        _spark = new Sprite2D { Texture = UiKit.Texture("ui_cursors_spark"), Hframes = 4,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest, Visible = false };
        _root.AddChild(_spark);
        _root.AddChild(_cursor);
        _root.AddChild(_badge);
        _tip = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _tip.AddThemeStyleboxOverride("panel", UiKit.Nine("ui_kit_inset", 4, 3, false));
        _tipText = UiKit.Label(_tip, new Vector2(4f, 1f));
        _root.AddChild(_tip);
        Input.MouseMode = Input.MouseModeEnum.Hidden;
    }

    /// <summary>Gives the system cursor back while the mouse is outside the window.</summary>
    public override void _Notification(int what)
    {
        // Leaving the window shows the system cursor so the pointer is never invisible outside the
        // game.
        if (what == NotificationWMMouseExit)
            Input.MouseMode = Input.MouseModeEnum.Visible;
        else if (what == NotificationWMMouseEnter)
            Input.MouseMode = Input.MouseModeEnum.Hidden;
    }

    public void Show(HoverHint hint)
    {
        _hint = hint;
        _cursor.Frame = (int)hint.Mode;
        // Pointer and Attack never carry the badge, even when the target is actionable.
        _badge.Visible = hint.Actionable && hint.Mode is not (CursorMode.Pointer or CursorMode.Attack);
        // Frames 8 and 9 of the cursor sheet are the valid and invalid badges; frames 0–7 are
        // indexed directly by CursorMode.
        _badge.Frame = hint.Valid ? 8 : 9;
    }

    /// <summary>A verb's answer: accepted → a pulse (it happened); a rejection →
    /// the reason (if given) on screen and a shake here.</summary>
    public void Feedback(bool accepted, string reason = null)
    {
        if (accepted)
        {
            Accepted++;
            _pulse = PulseSeconds;
            _sparkTime = 0f;
        }
        else
        {
            Rejected++;
            _shake = ShakeSeconds;
            // A null or empty reason still shakes the cursor but leaves any earlier reason and its
            // timer as they were.
            if (!string.IsNullOrEmpty(reason)) { _reason = reason; _reasonTime = ReasonSeconds; }
        }
    }

    public override void _Process(double delta)
    {
        float d = (float)delta;
        // Rounding to whole pixels keeps the sprites on the pixel grid, so the Nearest filter
        // draws them without blur.
        Vector2 pos = (ForcedPosition ?? _root.GetGlobalMousePosition()).Round();
        // The shake flips between +2 and -2 px every 1/60 s of remaining shake time, so the jitter
        // rate is tied to the timer rather than to the frame rate.
        Vector2 shakeOffset = _shake > 0f ? new Vector2(((int)(_shake * 60f) % 2) == 0 ? 2f : -2f, 0f) : Vector2.Zero;
        _cursor.Position = _badge.Position = pos + shakeOffset;
        // Scale starts at 1.35 right after an accepted click and falls linearly to 1 over
        // PulseSeconds; at 0.09 s left it is 1 + 0.5 × 0.35 = 1.175.
        float pulseScale = _pulse > 0f ? 1f + (_pulse / PulseSeconds * 0.35f) : 1f;
        _cursor.Scale = new Vector2(pulseScale, pulseScale);
        _cursor.Modulate = _shake > 0f ? new Color(1f, 0.55f, 0.5f) : Colors.White;
        _pulse = Mathf.Max(0f, _pulse - d);
        _shake = Mathf.Max(0f, _shake - d);
        if (_sparkTime >= 0f)
        {
            _spark.Visible = true;
            _spark.Position = pos + new Vector2(4f, 4f);
            // Each spark frame lasts 0.06 s and the last one is clamped to 3; the spark is hidden
            // once past 0.26 s, which is just after frame 3 begins at 0.18 s.
            _spark.Frame = Mathf.Min(3, (int)(_sparkTime / 0.06f));
            _sparkTime += d;
            if (_sparkTime > 0.26f) { _sparkTime = -1f; _spark.Visible = false; }
        }
        _reasonTime = Mathf.Max(0f, _reasonTime - d);

        bool wouldRefuse = _hint.Actionable && !_hint.Valid;
        // A fresh rejection reason outranks the hover text until ReasonSeconds have passed, and
        // only then does the hint's own refusal or label show again.
        string tip = _reasonTime > 0f && _reason != null ? _reason
            : wouldRefuse ? ServiceText.Explain(_hint.Reason)
            : _hint.Label.Replace("{interact}", ControlBindings.Label("interact"));
        // An empty tip hides the panel and returns before any layout, so a label of "" means no
        // tooltip at all.
        _tip.Visible = tip != "";
        if (!_tip.Visible) return;
        _tipText.Text = (wouldRefuse || _reasonTime > 0f ? "× " : "") + tip;
        _tipText.AddThemeColorOverride("font_color", wouldRefuse || _reasonTime > 0f ? UiKit.Bad : UiKit.Text);
        Vector2 size = _tipText.GetMinimumSize() + new Vector2(8f, 3f);
        _tip.Size = size;
        Vector2 origin = pos + new Vector2(14f, 12f);
        // The tip flips to the left of, or above, the pointer when it would cross 638 or 358 px;
        // those limits sit 2 px inside a 640×360 canvas.
        if (origin.X + size.X > 638f) origin.X = pos.X - size.X - 4f;
        if (origin.Y + size.Y > 358f) origin.Y = pos.Y - size.Y - 4f;
        _tip.Position = origin;
    }
}

/// <summary>Target highlight: corner brackets 1px outside the tile footprint, gold
/// and pulsing while it fits, red with a cross at the centre while it doesn't.</summary>
public partial class TargetView : Node2D
{
    Vector2I _size = Vector2I.One;
    WorldTileCoordinate _tile;
    bool _visible, _valid;
    double _cameraX;
    float _cameraY;
    float _time;

    public bool Showing => _visible;
    public bool Valid => _valid;

    public void Follow(FixedVector2 position)
    {
        // The camera X stays in double, since converting micro-pixels to float would lose
        // precision far from the origin.
        _cameraX = position.XMicroPixels / 1_000_000.0;
        _cameraY = Quavenia.Client.WorldProjection.CameraVerticalOffset(position);
        QueueRedraw();
    }

    public void Show(WorldTileCoordinate tile, Vector2I size, bool valid)
    {
        _visible = true; _tile = tile; _size = size; _valid = valid;
        QueueRedraw();
    }

    public void Clear()
    {
        if (!_visible) return; _visible = false; QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (!_visible) return;
        _time += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_visible) return;
        // Tiles are 16 px; world X is drawn relative to a camera centred at 320, and row 0 sits at
        // y 300 before the vertical offset.
        var origin = new Vector2(320 + (float)(_tile.X * 16.0 - _cameraX),
                                 300 + (float)(_tile.Y * 16.0) - _cameraY).Round();
        // Valid targets grow by 1 px in alternating 0.4 s halves, giving a 1.25 Hz pulse.
        int pulse = _valid && ((int)(_time * 2.5f) % 2 == 0) ? 1 : 0;
        var rect = new Rect2(origin - new Vector2(1 + pulse, 1 + pulse),
            new Vector2(_size.X * 16 + 2 + pulse * 2, _size.Y * 16 + 2 + pulse * 2));
        var shade = new Color(0.09f, 0.14f, 0.16f, 0.9f);
        var colour = _valid ? UiKit.Gold : UiKit.Bad;
        // The darker outline is drawn first, 1 px larger and 1 px longer, so it frames the
        // coloured brackets underneath.
        Corners(rect.Grow(1), shade, 5);
        Corners(rect, colour, 4);
        if (!_valid) // blocked: a red cross at the centre, so colour is never the only cue
        {
            var c = rect.GetCenter().Round();
            for (int i = -2; i <= 2; i++)
            {
                DrawRect(new Rect2(c + new Vector2(i, i), Vector2.One), colour, true);
                DrawRect(new Rect2(c + new Vector2(i, -i), Vector2.One), colour, true);
            }
        }
    }

    void Corners(Rect2 r, Color colour, int length)
    {
        // Right and bottom are the last pixels inside the rect, so each bracket arm stays within
        // the outline.
        float left = r.Position.X, top = r.Position.Y, right = r.End.X - 1f, bottom = r.End.Y - 1f;
        foreach (var (x, y, dx, dy) in new[] { (left, top, 1, 1), (right, top, -1, 1), (left, bottom, 1, -1), (right, bottom, -1, -1) })
        {
            DrawRect(new Rect2(Mathf.Min(x, x + dx * (length - 1)), y, length, 1), colour, true);
            DrawRect(new Rect2(x, Mathf.Min(y, y + dy * (length - 1)), 1, length), colour, true);
        }
    }
}
