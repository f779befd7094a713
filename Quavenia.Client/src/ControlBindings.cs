using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Quavenia.Client;

/// <summary>
/// The game's input bindings, set up when the client starts.
///
/// Keyboard keys are bound by PHYSICAL keycode, so an action stays on the same
/// key whatever the keyboard layout; the mouse and the gamepad buttons are
/// positional and stay as they are. Overrides saved by the player are applied
/// on top of these defaults.
/// </summary>
public static class ControlBindings
{
    public static void Configure()
    {
        Key("move_left", Godot.Key.A);
        Pad("move_left", JoyButton.DpadLeft);
        Axis("move_left", JoyAxis.LeftX, -1);
        Key("move_right", Godot.Key.D);
        Pad("move_right", JoyButton.DpadRight);
        Axis("move_right", JoyAxis.LeftX, +1);
        Key("move_down", Godot.Key.S);
        Pad("move_down", JoyButton.DpadDown);
        Key("jump", Godot.Key.Space);
        Pad("jump", JoyButton.A);
        Key("dodge", Godot.Key.Shift);
        Pad("dodge", JoyButton.B);
        Mouse("use_item", MouseButton.Left);
        Mouse("interact", MouseButton.Right);
        Key("toggle_inventory", Godot.Key.Escape);
        Pad("toggle_inventory", JoyButton.Y);
        Key("throw_item", Godot.Key.Q);
        Key("toggle_tutorial", Godot.Key.F2);
        Pad("toggle_tutorial", JoyButton.Back);
        Key("toggle_help", Godot.Key.F1);
        Key("toggle_debug", Godot.Key.F3);
        Key("toggle_party", Godot.Key.P);
        Key("toggle_character", Godot.Key.K);
        Key("toggle_realms", Godot.Key.B);
        Key("toggle_map", Godot.Key.M);
        Key("toggle_controls", Godot.Key.F4);
        Key("encounter_interact", Godot.Key.E);
        Key("ability_1", Godot.Key.Z);
        Key("ability_2", Godot.Key.X);
        Key("ability_3", Godot.Key.C);
        Key("ability_4", Godot.Key.V);
        Key("ability_5", Godot.Key.F);
        Key("ability_6", Godot.Key.G);
        Key("target_next", Godot.Key.Tab);

        // Overrides are applied only after every default above is registered: BuildMap reads these
        // defaults as the reset targets, so any binding added after this call would be missing
        // from the map.
        ApplyOverrides();
    }

    /// <summary>
    /// The last problem loading or saving the overrides file, for display. Null
    /// when there was none.
    /// </summary>
    public static string? OverridesError { get; private set; }

    /// <summary>
    /// The platform-independent table behind the bindings. The controls screen
    /// reads it to show and rebind.
    /// </summary>
    public static ControlMap Map { get; private set; } = null!;

    /// <summary>
    /// The rebindable actions and their labels. The menu actions (<c>ui_*</c>)
    /// are not here and stay fixed.
    /// </summary>
    public static readonly (string Action, string Label)[] Actions =
    {
        ("move_left", "Move left"),
        ("move_right", "Move right"),
        ("jump", "Jump"),
        ("move_down", "Drop through (with jump)"),
        ("dodge", "Dodge"),
        ("use_item", "Use held item / attack"),
        ("interact", "Open doors and chests / heavy attack"),
        ("toggle_inventory", "Inventory and crafting"),
        ("throw_item", "Throw held item"),
        ("toggle_tutorial", "Show or hide the guide"),
        ("toggle_help", "Controls"),
        ("toggle_debug", "Debug overlay"),
        ("toggle_party", "Party and rewards"),
        ("toggle_character", "Character, gear and loadout"),
        ("toggle_realms", "Gateway board"),
        ("toggle_map", "Map"),
        ("toggle_controls", "Controls and rebinding"),
        ("encounter_interact", "Hold: clear rubble in the mine"),
        ("ability_1", "Ability slot 1"),
        ("ability_2", "Ability slot 2"),
        ("ability_3", "Ability slot 3"),
        ("ability_4", "Ability slot 4"),
        ("ability_5", "Ability slot 5"),
        ("ability_6", "Ability slot 6"),
        ("target_next", "Next party member (support abilities)"),
    };

    /// <summary>
    /// The action's binding as shown to the player, in brackets: its first
    /// keyboard or mouse binding, else its first binding of any kind.
    /// </summary>
    public static string Label(string action)
    {
        if (!InputMap.HasAction(action))
        {
            return "[?]";
        }
        var events = InputMap.ActionGetEvents(action);
        // Keyboard and mouse are preferred, so an action bound to both A and the pad's DpadLeft
        // shows "[A]". An action with only gamepad events shows the first of those.
        var first = events.FirstOrDefault(e => e is InputEventKey or InputEventMouseButton) ?? events.FirstOrDefault();
        return first is null ? "[unbound]" : "[" + Describe(first) + "]";
    }

    /// <summary>
    /// A readable name for one input event.
    /// </summary>
    public static string Describe(InputEvent e)
    {
        switch (e)
        {
            case InputEventKey key:
                return KeyName(key);
            case InputEventMouseButton mouse:
                return mouse.ButtonIndex switch
                {
                    MouseButton.Left => "Left click",
                    MouseButton.Right => "Right click",
                    MouseButton.Middle => "Middle click",
                    _ => "Mouse " + ((int)mouse.ButtonIndex).ToString(),
                };
            case InputEventJoypadButton pad:
                return "Pad " + (pad.ButtonIndex switch
                {
                    JoyButton.A => "A",
                    JoyButton.B => "B",
                    JoyButton.X => "X",
                    JoyButton.Y => "Y",
                    JoyButton.Back => "Back",
                    JoyButton.Start => "Start",
                    JoyButton.DpadLeft => "Left",
                    JoyButton.DpadRight => "Right",
                    JoyButton.DpadDown => "Down",
                    JoyButton.DpadUp => "Up",
                    _ => ((int)pad.ButtonIndex).ToString(),
                });
            // Every joypad motion event is labelled "Left stick", and the axis is not read. The
            // only axis Configure binds is LeftX.
            case InputEventJoypadMotion:
                return "Left stick";
            default:
                return e.AsText();
        }
    }

    // The key as labelled on the player's keyboard: the physical key is mapped
    // through the active layout, except on a headless display server.
    private static string KeyName(InputEventKey key)
    {
        // Events created from a keycode alone have no physical keycode, so the logical keycode is
        // used in their place.
        var physical = key.PhysicalKeycode != Godot.Key.None ? key.PhysicalKeycode : key.Keycode;
        // The headless display server has no keyboard layout to map through, so the physical key
        // is used unchanged.
        var mapped = DisplayServer.GetName() == "headless" ? physical : DisplayServer.KeyboardGetKeycodeFromPhysical(physical);
        var name = OS.GetKeycodeString(mapped == Godot.Key.None ? physical : mapped);
        return name switch
        {
            "Escape" => "Esc",
            "" => physical.ToString(),
            _ => name,
        };
    }

    /// <summary>
    /// The stored text of the action's first keyboard or mouse binding. Null
    /// when the action has none: a missing input must not halt the game.
    /// </summary>
    private static string? BindingOf(string action)
    {
        if (!InputMap.HasAction(action))
        {
            return null;
        }
        return InputMap.ActionGetEvents(action).Select(EventToBinding).FirstOrDefault(b => b is not null);
    }

    /// <summary>
    /// The text binding a captured event would be stored under: for a keyboard
    /// key, the PHYSICAL key where the event has one. Null for events rebinding
    /// cannot capture.
    /// </summary>
    public static string? EventToBinding(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton mouse:
                return mouse.ButtonIndex switch
                {
                    MouseButton.Left => "mouse_left",
                    MouseButton.Right => "mouse_right",
                    MouseButton.Middle => "mouse_middle",
                    _ => null,
                };
            case InputEventKey key:
                {
                    // The same fallback as KeyName: physical keycode first, then the logical
                    // keycode. Stored names are lower case; Parse lower-cases the mouse names it
                    // compares against and passes key names to FindKeycodeFromString.
                    var k = key.PhysicalKeycode != Godot.Key.None ? key.PhysicalKeycode : key.Keycode;
                    return k == Godot.Key.None ? null : OS.GetKeycodeString(k).ToLowerInvariant();
                }
            default:
                // Gamepad input and any other kind are not captured here.
                return null;
        }
    }

    /// <summary>
    /// A binding string back into an event, through the one mapping
    /// <see cref="EventToBinding"/> shares. Null when the string names no key.
    /// </summary>
    private static InputEvent? Parse(string binding)
    {
        switch (binding.ToLowerInvariant())
        {
            case "mouse_left":
                return new InputEventMouseButton { ButtonIndex = MouseButton.Left };
            case "mouse_right":
                return new InputEventMouseButton { ButtonIndex = MouseButton.Right };
            case "mouse_middle":
                return new InputEventMouseButton { ButtonIndex = MouseButton.Middle };
        }
        var key = OS.FindKeycodeFromString(binding);
        // A parsed key is bound by physical keycode, like the defaults in Key, so a rebound key
        // also stays on the same key whatever the layout.
        return key == Godot.Key.None ? null : new InputEventKey { PhysicalKeycode = key };
    }

    /// <summary>
    /// Where the overrides file lives: the path named by the environment
    /// variable when it is set, otherwise <c>input_overrides.json</c> under
    /// Godot's <c>user://</c>.
    /// </summary>
    private static string OverridesPath()
    {
        var path = System.Environment.GetEnvironmentVariable("QUAVENIA_INPUT_OVERRIDES");
        return string.IsNullOrWhiteSpace(path)
            ? ProjectSettings.GlobalizePath("user://input_overrides.json")
            : path;
    }

    // Replaces every keyboard and mouse binding the action has with one override.
    // Joypad bindings are left alone: the gamepad has no rebinding and removing
    // its axis would silently disable a working control.
    private static void ApplyBinding(string action)
    {
        var binding = Map.Binding(action);
        // A binding that does not parse leaves the action's current events untouched, so an
        // unknown key never strips an action of its working default.
        InputEvent? parsed = binding is null ? null : Parse(binding);
        if (parsed is null)
        {
            return;
        }
        // ToArray takes a snapshot before erasing, so the removals do not run over the sequence
        // they come from.
        foreach (var old in InputMap.ActionGetEvents(action).Where(e => e is InputEventKey or InputEventMouseButton).ToArray())
        {
            InputMap.ActionEraseEvent(action, old);
        }
        // The override is added after the erase, so the action ends with exactly one
        // keyboard-or-mouse event, even where the default had several.
        InputMap.ActionAddEvent(action, parsed);
    }

    private static void BuildMap()
    {
        // What Configure provides when nothing is overridden. Read before any
        // override is applied; actions without a default are left out.
        var defaults = Actions
            .Select(a => (a.Action, Binding: BindingOf(a.Action)))
            .Where(x => x.Binding is not null)
            .ToDictionary(x => x.Action, x => x.Binding!);
        Map = new ControlMap(
            Actions.Where(a => defaults.ContainsKey(a.Action)).Select(a => new ActionDefinition(a.Action, a.Label)).ToArray(),
            defaults,
            binding => Parse(binding) is not null);
    }

    // On-disk overrides, fault-tolerant. An absent file is silent; an
    // unreadable or malformed one, or one naming an unknown key, is reported,
    // never fatal.
    private static void ApplyOverrides()
    {
        // The map must be built before the file is read, whether or not the file exists, because
        // Map is null until then and the controls screen reads it.
        BuildMap();
        var path = OverridesPath();
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            var text = File.ReadAllText(path);
            // A file holding the JSON literal null deserializes to null and is treated as an empty
            // set of overrides, not as an error.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(text) ?? new Dictionary<string, string>();
            var issues = Map.Load(loaded);
            if (issues.Count > 0)
            {
                OverridesError = string.Join("; ", issues);
            }
            // Only overridden actions are re-applied; the others keep the defaults Configure just
            // added.
            foreach (var action in Map.Overrides().Keys)
            {
                ApplyBinding(action);
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Named by exception type only: the message of a file error can carry
            // a path.
            OverridesError = $"unreadable overrides: {e.GetType().Name}";
        }
    }

    /// <summary>
    /// Rebinds one action to a captured event and, when the map accepts it,
    /// applies the change to every action it touches and saves it.
    /// </summary>
    public static RebindResult Rebind(string action, InputEvent captured, bool swap = false)
    {
        var binding = EventToBinding(captured);
        if (binding is null)
        {
            // Not an event that can be stored as a binding.
            return new RebindResult(RebindOutcome.Invalid);
        }
        var result = Map.Rebind(action, binding, swap);
        // A rejected rebind changes nothing in the input map and writes no file.
        if (result.Accepted)
        {
            ApplyBinding(action);
            // With a swap, the other action's binding has also changed in the map, so it has to be
            // re-applied too, or the two would share one key until restart.
            if (result.OtherAction is { } other)
            {
                ApplyBinding(other);
            }
            Save();
        }
        return result;
    }

    /// <summary>Restores one action's default.</summary>
    public static void Reset(string action)
    {
        // Map.Reset returns every action whose binding changed, which can include more than the
        // one asked for, so each one returned is re-applied.
        foreach (var name in Map.Reset(action))
        {
            ApplyBinding(name);
        }
        Save();
    }

    public static void ResetAll()
    {
        Map.ResetAll();
        // Every action is re-applied after ResetAll, not only the ones that had overrides, so the
        // input map matches the defaults again.
        foreach (var a in Map.Actions)
        {
            ApplyBinding(a.Action);
        }
        Save();
    }

    private static void Save()
    {
        try
        {
            var path = OverridesPath();
            var overrides = Map.Overrides();
            if (overrides.Count == 0)
            {
                // Resetting everything leaves no file rather than an empty one.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
            // For a bare file name, GetDirectoryName returns an empty string, and CreateDirectory
            // would throw on it, so that case is skipped.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, JsonSerializer.Serialize(overrides));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Path-free: the operating system's message carries the absolute
            // path, which the screen must not paint.
            OverridesError = $"could not save: {e.GetType().Name}";
        }
    }

    private static void Ensure(string action)
    {
        if (!InputMap.HasAction(action))
        {
            // 0.2 is the deadzone. It matters for the stick axes bound to move_left and
            // move_right.
            InputMap.AddAction(action, 0.2f);
        }
    }

    private static void Key(string action, Key key)
    {
        Ensure(action);
        // Adding to an existing action keeps its earlier events, so an action can hold a keyboard,
        // pad and axis binding at once.
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
    }

    private static void Mouse(string action, MouseButton button)
    {
        Ensure(action);
        InputMap.ActionAddEvent(action, new InputEventMouseButton { ButtonIndex = button });
    }

    private static void Pad(string action, JoyButton button)
    {
        Ensure(action);
        InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = button });
    }

    private static void Axis(string action, JoyAxis axis, float direction)
    {
        Ensure(action);
        // A direction of -1 or +1 picks which half of the axis triggers the action; the left
        // stick's X axis drives move_left on one side and move_right on the other.
        InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = axis, AxisValue = direction });
    }
}
