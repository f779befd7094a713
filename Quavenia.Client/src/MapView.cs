using Godot;
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// Draws the last map state received as plain shapes: one square per map cell,
/// with open, mixed and solid cells coloured apart and the player marked on top.
public sealed partial class MapView : Control
{
    /// When set, cells are drawn at a fixed 5-pixel size in a window centred on
    /// the player instead of scaling the whole map to fit.
    public bool Minimap { get; init; }

    private MapStateMessage? _state;

    public void Show(MapStateMessage state)
    {
        _state = state;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Fog first, so skipped Undiscovered cells show it.
        DrawRect(new Rect2(Vector2.Zero, Size), Fog);
        var s = _state;
        if (s is null) return;
        var packed = s.Unpack();                      // two bits per cell
        // Cell i = t*Columns+p sits in byte i>>2 at bit shift (i&3)*2; e.g. Columns 10, p 3, t 1
        // gives i 13, byte 3, shift 2. Cells outside the map read as Undiscovered.
        MapCellClass Cell(int p, int t) =>
            p < 0 || p >= s.Columns || t < 0 || t >= s.Rows
                ? MapCellClass.Undiscovered
                : (MapCellClass)(packed[(t * s.Columns + p) >> 2] >> ((t * s.Columns + p & 3) * 2) & 3);
        float cell;
        int originC, originT, across, down;
        if (Minimap)
        {
            cell = 5f;
            across = (int)(Size.X / cell);
            down = (int)(Size.Y / cell);
            // Centres the window on the player; a 100-pixel width gives 20 columns, starting 10
            // left of the player.
            originC = s.PlayerColumn - across / 2;
            originT = s.PlayerRow - down / 2;
        }
        else
        {
            // Fits the whole map on the tighter axis, never below 1 pixel; e.g. 800×400 with
            // 100×50 cells gives 8.
            cell = Mathf.Max(1f, Mathf.Min(Size.X / s.Columns, Size.Y / s.Rows));
            (across, down) = (s.Columns, s.Rows);
            (originC, originT) = (0, 0);
        }
        for (var row = 0; row < down; row++)
            for (var col = 0; col < across; col++)
            {
                var cellClass = Cell(originC + col, originT + row);
                if (cellClass == MapCellClass.Undiscovered) continue;
                var r = new Rect2(col * cell, row * cell, cell, cell);
                DrawRect(r, cellClass == MapCellClass.Air ? Air : cellClass == MapCellClass.Mixed ? Mixed : Solid);
                // Outlines only when cells are at least 3 pixels.
                if (cellClass == MapCellClass.Solid && cell >= 3f) DrawRect(r, Edge, false, 1);
                else if (cellClass == MapCellClass.Mixed && cell >= 3f)
                    DrawLine(r.Position + new Vector2(0, cell), r.Position + new Vector2(cell, 0), Edge with { A = .5f }, 1);
            }
        // A negative column skips the marker.
        if (s.PlayerColumn >= 0)
        {
            var at = new Vector2((s.PlayerColumn - originC + .5f) * cell, (s.PlayerRow - originT + .5f) * cell);
            var sz = Mathf.Max(3f, cell * .8f);
            DrawCircle(at, sz + 1.5f, Colors.Black);
            DrawCircle(at, sz, new Color(1f, 0.92f, 0.3f));
        }
        DrawRect(new Rect2(Vector2.Zero, Size), Edge, false, 1);
    }

    private static readonly Color Fog = new(0.05f, 0.05f, 0.08f, 0.75f);
    private static readonly Color Air = new(0.42f, 0.62f, 0.78f, 0.95f);
    private static readonly Color Mixed = new(0.55f, 0.42f, 0.25f, 1f);
    private static readonly Color Solid = new(0.22f, 0.20f, 0.22f);
    private static readonly Color Edge = new(0.85f, 0.80f, 0.70f, 0.9f);
}
