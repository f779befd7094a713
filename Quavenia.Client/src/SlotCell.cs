/*
 * A square inventory slot button that shows an item icon from ItemIcons with a stack count and
 * reports mouse presses through its two events. The sized constructor builds the number and count
 * labels and hooks mouse input. Show refreshes the content, and Highlight swaps the style boxes
 * and the number's colour.
 */
using Godot;

namespace Quavenia.Client;

/// Inventory slot: a hot bar grid (number, item, count) or a bare stack cell. A Godot
/// Button with hover/selected boxes.
public partial class SlotCell : Button
{
    /// <summary>
    /// Static, so every cell shares these three style boxes.
    /// </summary>
    private static readonly StyleBoxTexture Normal = UiKit.Nine("ui_kit_slot", 6, 0);
    private static readonly StyleBoxTexture Hover = UiKit.Nine("ui_kit_slot_hover", 6, 0);
    private static readonly StyleBoxTexture Selected = UiKit.Nine("ui_kit_slot_selected", 6, 0);
    public readonly Label Number = new() { Position = new Vector2(2, 0), MouseFilter = MouseFilterEnum.Ignore };
    private readonly Label _count = new()
    {
        MouseFilter = MouseFilterEnum.Ignore,
        HorizontalAlignment = HorizontalAlignment.Right,
    };
    /// <summary>
    /// Lets Highlight skip restyling when the state is unchanged.
    /// </summary>
    private bool _selected;

    /// click (button, shift)
    public event System.Action<MouseButton, bool>? Clicked;
    public event System.Action? RightClicked;

    public SlotCell()
    {
    }

    public SlotCell(int size)
    {
        Size = CustomMinimumSize = new Vector2(size, size);
        FocusMode = FocusModeEnum.None;                 // click moves items; keyboard doesn't steal focus
        IconAlignment = HorizontalAlignment.Center;
        VerticalIconAlignment = VerticalAlignment.Center;
        AddThemeConstantOverride("icon_max_width", 16);
        ApplyStyle();
        UiKit.Style(Number, 8, UiKit.TextDim);
        AddChild(Number);
        UiKit.Style(_count, 9);
        // Pins the count to the bottom-right corner; for size 40 the label sits at y 27 and is 37
        // wide, leaving a 3px right margin.
        _count.Position = new Vector2(0, size - 13);
        _count.Size = new Vector2(size - 3, 12);
        AddChild(_count);
        GuiInput += ev =>
        {
            if (ev is InputEventMouseButton { Pressed: true } button
                && button.ButtonIndex is MouseButton.Left or MouseButton.Right)
            {
                if (button.ButtonIndex == MouseButton.Right)
                {
                    // A right press raises RightClicked and then still raises Clicked with
                    // MouseButton.Right.
                    RightClicked?.Invoke();
                }
                Clicked?.Invoke(button.ButtonIndex, button.ShiftPressed);
                // Marks the press handled so it doesn't propagate further.
                AcceptEvent();
            }
        };
    }

    public void Show(string? item, int quantity)
    {
        Icon = item == null ? null : ItemIcons.For(item);
        // Quantities of 1 or less show no number.
        _count.Text = quantity > 1 ? quantity.ToString() : "";
    }

    public void Highlight(bool on)
    {
        if (_selected == on)
        {
            return;
        }
        _selected = on;
        ApplyStyle();
        Number.AddThemeColorOverride("font_color", on ? UiKit.Gold : UiKit.TextDim);
    }

    private void ApplyStyle()
    {
        // While selected, hover and pressed also use Selected, so the highlight doesn't flicker.
        AddThemeStyleboxOverride("normal", _selected ? Selected : Normal);
        AddThemeStyleboxOverride("hover", _selected ? Selected : Hover);
        AddThemeStyleboxOverride("pressed", _selected ? Selected : Hover);
        AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }
}
