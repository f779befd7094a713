using System.Linq;
using Godot;

namespace Quavenia.Client;

// A card in the scrollable gate list: a coloured shape, the gate's name, whether it is open, threat pips and
// elite details. Read from the server's state.

public partial class GateRow : Control
{
    private readonly GateCard _card;
    private readonly bool _selected;

    public GateRow(GateCard card, bool selected)
    {
        _card = card;
        _selected = selected;
    }

    public override void _Draw()
    {
        var font = ThemeDB.FallbackFont;
        if (_selected)
        {
            // The selection fill goes down before the border so the outline stays on top.
            DrawRect(new Rect2(0.0f, 0.0f, Size.X, Size.Y), new Color(1.0f, 1.0f, 1.0f, 0.12f), filled: true);
        }
        DrawRect(new Rect2(0.0f, 0.0f, Size.X, Size.Y), new Color(0.9f, 0.8f, 0.5f, _selected ? 0.9f : 0.3f), filled: false, width: 1.0f);
        var c = new Color(_card.ColourHex);
        Vector2[] shape = GateShapes.At(_card.Shape, 22.0f, 40.0f, 12.0f, 32.0f);
        // Only the hue comes from the card; its alpha is replaced, so a down gate is drawn faint
        // at 0.25 and any other state solid at 0.85.
        DrawColoredPolygon(shape, new Color(c.R, c.G, c.B, _card.State == "down" ? 0.25f : 0.85f));
        // DrawPolyline leaves the outline open, so the first point is appended again to join the
        // last edge back to the start.
        DrawPolyline(shape.Append(shape[0]).ToArray(), new Color("c5c9ba"), width: 1.5f);
        DrawString(font, new Vector2(44, 12), _card.Name, HorizontalAlignment.Left, -1, 9, new Color("f3e6c8"));
        // "here" counts as reachable and shares the open green; every other state shows red.
        Color stateColour = (_card.State == "open" || _card.State == "here") ? new Color("a8dc7a") : new Color("f08a6a");
        DrawString(font, new Vector2(44, 24), _card.StateText, HorizontalAlignment.Left, 198, 8, stateColour);
        // A gate without threat says why instead of leaving the threat line blank.
        if (_card.ThreatPips <= 0)
            DrawString(font, new Vector2(44, 36), _card.Role == "home" ? "Safe: no weekly threat" : "Neutral ground", HorizontalAlignment.Left, 198, 8, new Color("c9b48e"));
        else
            DrawString(font, new Vector2(44, 36), $"{_card.ThreatText}  [{_card.PipsText}]  {_card.EliteText}", HorizontalAlignment.Left, 198, 8, new Color(_card.EliteColourHex));
    }
}
