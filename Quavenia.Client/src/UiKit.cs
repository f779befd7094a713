using Godot;

namespace Quavenia.Client;

/// <summary>The client UI kit — the visual language of the game.
/// Panels, slots, bars, icons, buttons, labels in ONE look; every menu built on it
/// draws from here, so a new screen gets the game's style for free.</summary>
public static class UiKit
{
  /// <summary>
  /// Texture names are joined to this root with ".png", so callers pass bare names without folder
  /// or extension.
  /// </summary>
  public const string Root = "res://assets/quavenia/ui/kit/";

  static readonly System.Collections.Generic.Dictionary<string, Texture2D> Textures = new();

  public static Texture2D Texture(string name)
  {
    // Textures are cached by name for the process lifetime, so every Nine box and icon shares one
    // loaded texture. A failed load caches null and later calls return null without loading again.
    if (!Textures.TryGetValue(name, out var texture))
      Textures[name] = texture = GD.Load<Texture2D>(Root + name + ".png");
    return texture;
  }

  /// <summary>A nine-slice style box: <c>margin</c> bounds the border in the source texture;
  /// <c>content</c> (defaulting to <c>margin</c>) sets the inner padding, two pixels less
  /// at top and bottom; <c>tile</c> repeats the middle instead of stretching it.</summary>
  public static StyleBoxTexture Nine(string name, int margin, int content = -1, bool tile = false) =>
    new()
    {
      Texture = Texture(name),
      TextureMarginLeft = margin,
      TextureMarginTop = margin,
      TextureMarginRight = margin,
      TextureMarginBottom = margin,
      ContentMarginLeft = content < 0 ? margin : content,
      ContentMarginRight = content < 0 ? margin : content,
      ContentMarginTop = System.Math.Max(1, (content < 0 ? margin : content) - 2),
      ContentMarginBottom = System.Math.Max(1, (content < 0 ? margin : content) - 2),
      AxisStretchHorizontal = tile ? StyleBoxTexture.AxisStretchMode.Tile : StyleBoxTexture.AxisStretchMode.Stretch,
      AxisStretchVertical = tile ? StyleBoxTexture.AxisStretchMode.Tile : StyleBoxTexture.AxisStretchMode.Stretch
    };

  /// <summary>The HUD icon strip (12 × 12, nearest). Skull (downed, no building) and HeartLow (the cracked heart of low
  /// health) follow Target at the strip's end.</summary>
  public enum Icon { Heart, Bolt, Online, Connecting, Offline, Check, Cross, Skip, Warn, Book, Bag, Target, Skull, HeartLow }

  /// <summary>
  /// Each icon is a 12 px cell in one horizontal strip, picked by the enum's ordinal: Check (5)
  /// starts at x = 60. Reordering or inserting enum members shifts every icon after it.
  /// </summary>
  public static AtlasTexture IconTexture(Icon icon) =>
    new() { Atlas = Texture("ui_hud_icons"), Region = new Rect2((int)icon * 12, 0, 12, 12) };

  /// <summary>The game's font sizes and text palette.</summary>
  public const int SmallFont = 9;
  public const int BodyFont = 10;
  public static readonly Color Text = new("f3e6c8");
  public static readonly Color TextDim = new("c9b48e");
  public static readonly Color Gold = new("efcf83");
  public static readonly Color Good = new("a8dc7a");
  public static readonly Color Bad = new("f08a6a");
  public static readonly Color Shadow = new(0.05f, 0.03f, 0.02f, 0.85f);

  // ---------------- builders (every menu draws its chrome from these) ----------------

  /// <summary>A card panel (tiled kit panel), or a thin inset when <c>inset</c> or <c>hairline</c> is set;
  /// <c>legacy</c> keeps the engine's own panel look instead of the kit's.</summary>
  public static Panel Panel(Node parent, Vector2 position, Vector2 size, bool inset = false, bool hairline = false, bool legacy = false)
  {
    // Stop keeps clicks on the panel from reaching anything drawn behind it.
    var panel = new Panel { Position = position, Size = size, MouseFilter = Control.MouseFilterEnum.Stop };
    // The inset uses a stretched 4 px border. The card tiles its middle, with an 8 px border and 6
    // px side padding, so top and bottom padding is 4 px.
    if (!legacy)
      panel.AddThemeStyleboxOverride("panel", inset || hairline ? Nine("ui_kit_inset", 4) : Nine("ui_kit_panel", 8, 6, true));
    parent.AddChild(panel);
    return panel;
  }

  /// <summary>A pixel-font label — per-window sizes, never spaced.</summary>
  public static Label Label(Node parent, Vector2 position, int size = BodyFont, Color? colour = null)
  {
    // Labels ignore the mouse so clicks reach the panel or button beneath them.
    var label = new Label { Position = position, MouseFilter = Control.MouseFilterEnum.Ignore };
    Style(label, size, colour);
    parent.AddChild(label);
    return label;
  }

  /// <summary>Font size, colour and drop shadow of the kit's labels.</summary>
  public static void Style(Label label, int size = BodyFont, Color? colour = null)
  {
    label.AddThemeFontSizeOverride("font_size", size);
    label.AddThemeColorOverride("font_color", colour ?? Text);
    label.AddThemeColorOverride("font_shadow_color", Shadow);
    // A one-pixel shadow down and right keeps the pixel font readable over the textured panels.
    label.AddThemeConstantOverride("shadow_offset_x", 1);
    label.AddThemeConstantOverride("shadow_offset_y", 1);
  }

  /// <summary>Every button is the game's kit button: nine-slice states for normal, hover,
  /// pressed and disabled, the slot highlight for focus. <c>small</c> sets the small font (else the body font),
  /// <c>primary</c> the bright text (else the dim), <c>hairline</c> the thin inset frame in place of the button's.</summary>
  public static Button Button(string text, System.Action action, bool focusable = false, bool small = true, bool primary = true,
    bool hairline = false)
  {
    // Focus mode defaults to None, so mouse clicks do not leave a focus frame. Pass focusable for
    // keyboard or gamepad menus.
    var button = new Button { Text = text, FocusMode = focusable ? Control.FocusModeEnum.All : Control.FocusModeEnum.None };
    button.AddThemeFontSizeOverride("font_size", small ? SmallFont : BodyFont);
    button.AddThemeStyleboxOverride("normal", hairline ? Nine("ui_kit_inset", 4, 5) : Nine("ui_kit_button", 5, 5));
    button.AddThemeStyleboxOverride("hover", Nine("ui_kit_button_hover", 5, 5));
    button.AddThemeStyleboxOverride("pressed", Nine("ui_kit_button_pressed", 5, 5));
    button.AddThemeStyleboxOverride("disabled", Nine("ui_kit_button_disabled", 5, 5));
    // Focus draws the slot highlight with a 6 px border but the same 5 px padding as the other
    // states, so the text does not shift when focus arrives.
    button.AddThemeStyleboxOverride("focus", Nine("ui_kit_slot_hover", 6, 5));
    button.AddThemeColorOverride("font_color", primary ? Text : TextDim);
    button.AddThemeColorOverride("font_hover_color", new Color("fff6dc"));
    button.AddThemeColorOverride("font_pressed_color", Gold);
    button.AddThemeColorOverride("font_focus_color", Gold);
    // The button is returned without a parent, unlike Panel and Label, so the caller must add it
    // to the tree.
    button.Pressed += action;
    return button;
  }

  /// <summary>A HUD icon, pixel-sharp (nearest), 12 px.</summary>
  public static TextureRect IconRect(Node parent, Icon icon, Vector2 position)
  {
    var rect = new TextureRect
    {
      Texture = IconTexture(icon),
      Position = position,
      Size = new Vector2(12, 12),
      MouseFilter = Control.MouseFilterEnum.Ignore,
      TextureFilter = CanvasItem.TextureFilterEnum.Nearest
    };
    parent.AddChild(rect);
    return rect;
  }
}
