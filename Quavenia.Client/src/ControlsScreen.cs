using System.Linq;
using Godot;

namespace Quavenia.Client;

/// <summary>
/// Rebinding for every game action.
///
/// <para>Actions are listed a page at a time with their current binding. Each can be rebound to
/// a key or a mouse button, or reset to its default, and all can be reset at once. A key that is
/// already taken is not stolen silently: the player is offered a swap instead.</para>
/// </summary>
public partial class ControlsScreen : CanvasLayer
{
    private const int RowsPerPage = 14;

    private Panel _panel = null!;
    private Control _body = null!;
    private Label _message = null!;
    private string? _waiting;
    private (string Action, InputEvent Event, string OtherAction)? _pendingSwap;
    private int _page;

    /// <summary>Whether the screen is visible.</summary>
    public bool IsOpen => _panel.Visible;

    /// <summary>An action that is currently waiting for a key to be pressed.</summary>
    public bool IsWaiting => _waiting is not null;

    public ControlsScreen()
    {
        // Layer 24 draws this screen above canvas layers with a lower number.
        Layer = 24;
    }

    /// <inheritdoc />
    public override void _Ready()
    {
        _panel = UiKit.Panel(this, new Vector2(80, 16), new Vector2(480, 328));
        _panel.Visible = false;

        UiKit.Label(_panel, new Vector2(10, 8), 10, UiKit.Gold).Text = "CONTROLS";
        var close = UiKit.Button($"Close [{ControlBindings.Label("toggle_controls").Trim('[', ']')}]",
                                 () => Toggle(open: false), small: false);
        _panel.AddChild(close);
        close.Position = new Vector2(390, 6);
        close.Size = new Vector2(80, 16);

        _body = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(0, 28) };
        _panel.AddChild(_body);

        _message = UiKit.Label(_panel, new Vector2(10, 306), 9, UiKit.Text);
        _message.Size = new Vector2(460, 20);
    }

    /// <summary>Shows or hides the screen; meant to be bound to a key.</summary>
    public void Toggle(bool? open = null)
    {
        _panel.Visible = open ?? !_panel.Visible;
        _waiting = null;
        _pendingSwap = null;
        // Clearing the signature makes the next _Process rebuild the rows, even if nothing else
        // changed while hidden.
        _signature = ""; // force a rebuild on next frame
    }

    /// <inheritdoc />
    public override void _Input(InputEvent @event)
    {
        // Only a screen that is open and waiting for a key claims input; all other events carry on
        // to the game.
        if (!_panel.Visible || _waiting is null)
        {
            return;
        }
        // Key releases, auto-repeat echoes and other mouse buttons such as the wheel are ignored,
        // so the binding comes from a single deliberate press.
        if (!(@event is InputEventKey { Pressed: true, Echo: false } or
              InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left
                                                                or MouseButton.Right
                                                                or MouseButton.Middle }))
        {
            return;
        }

        // A left click on one of the screen's own buttons is left for the GUI, so Cancel, another
        // Rebind or Close still work while a key is awaited.
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } click && OverButton(click.Position))
        {
            return;
        }

        // Marked handled first, so the captured press does not also trigger whatever it is
        // currently bound to.
        GetViewport().SetInputAsHandled();
        var action = _waiting;
        var result = ControlBindings.Rebind(action, @event);
        // Waiting ends whatever the outcome, so a conflict or an invalid key leaves the row at
        // Rebind rather than still listening.
        _waiting = null;
        switch (result.Outcome)
        {
            case RebindOutcome.Conflict:
                // Named by its label and not its action id, because action ids mean nothing to
                // the person reading them.
                var otherLabel = ControlBindings.Map.Actions
                    .First(a => a.Action == result.OtherAction).Label;
                _message.Text =
                    $"{ControlBindings.Describe(@event)} is already used by \"{otherLabel}\". " +
                    $"Swap them, or pick another key.";
                // The event is kept so that Swap can re-issue the same rebind later with swapping
                // turned on.
                _pendingSwap = (action, @event, result.OtherAction!);
                break;
            case RebindOutcome.Invalid:
                _message.Text = "That cannot be bound.";
                break;
            default:
                _message.Text = $"Bound to {ControlBindings.Describe(@event)}.";
                break;
        }

        _signature = "";
    }

    private string _signature = "";

    private bool OverButton(Vector2 position) =>
        _panel.FindChildren("*", "BaseButton", true, false)
              .OfType<Control>()
              .Any(b => b.IsVisibleInTree() && b.GetGlobalRect().HasPoint(position));

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        // While a key is awaited the toggle key is not acted on here, so it can be captured as a
        // binding instead of closing the screen.
        if (Input.IsActionJustPressed("toggle_controls") && _waiting is null)
        {
            Toggle();
        }
        if (!_panel.Visible)
        {
            return;
        }

        // The rows are rebuilt only when the page, the waiting action, the pending swap or a
        // binding changes; for example, rebinding one action changes the joined binding list and
        // forces a rebuild.
        var signature = $"{_page}|{_waiting}|{_pendingSwap?.Action}|" +
                        $"{string.Join(",", ControlBindings.Map.Actions.Select(a => ControlBindings.Map.Binding(a.Action)))}";
        if (signature == _signature)
        {
            return;
        }
        _signature = signature;

        foreach (var row in _body.GetChildren())
        {
            // QueueFree removes the old rows at the end of the frame, and this often happens from
            // inside one of their own button callbacks, so they are not freed while still in use.
            row.QueueFree();
        }

        float y = 2;
        var actions = ControlBindings.Map.Actions;
        foreach (var a in actions.Skip(_page * RowsPerPage).Take(RowsPerPage))
        {
            var action = a.Action;
            UiKit.Label(_body, new Vector2(10, y), 9,
                        ControlBindings.Map.IsDefault(action) ? UiKit.Text : UiKit.Gold).Text = a.Label ?? "";

            UiKit.Label(_body, new Vector2(230, y), 9, UiKit.Gold).Text =
                _waiting == action ? "press a key..." : ControlBindings.Label(action);

            var rebind = UiKit.Button(_waiting == action ? "Cancel" : "Rebind", () =>
            {
                // Pressing the button on the row already waiting cancels it; pressing it on
                // another row moves the wait there.
                _waiting = _waiting == action ? null : action;
                _pendingSwap = null;
                _message.Text = _waiting is null ? "" : $"Press the key or mouse button for \"{a.Label}\".";
                _signature = "";
            }, small: false);
            _body.AddChild(rebind);
            rebind.Position = new Vector2(330, y - 2);
            rebind.Size = new Vector2(60, 15);

            var resetOne = UiKit.Button("Reset", () =>
            {
                ControlBindings.Reset(action);
                _message.Text = "";
                _signature = "";
            }, small: false);
            _body.AddChild(resetOne);
            resetOne.Position = new Vector2(394, y - 2);
            resetOne.Size = new Vector2(50, 15);
            // Reset is disabled on an action already on its default, since there is nothing to
            // restore.
            resetOne.Disabled = ControlBindings.Map.IsDefault(action);

            y += 19;
        }

        var prev = UiKit.Button("Previous", () => { _page = System.Math.Max(0, _page - 1); _signature = ""; }, small: false);
        _body.AddChild(prev);
        prev.Position = new Vector2(10, y + 4);
        prev.Size = new Vector2(60, 15);
        prev.Disabled = _page == 0;

        var next = UiKit.Button("Next", () => { _page++; _signature = ""; }, small: false);
        _body.AddChild(next);
        next.Position = new Vector2(74, y + 4);
        next.Size = new Vector2(60, 15);
        // With 14 rows per page, 28 actions fill pages 0 and 1 exactly, so Next is disabled on
        // page 1 because 2 × 14 ≥ 28.
        next.Disabled = (_page + 1) * RowsPerPage >= actions.Count;

        var resetAll = UiKit.Button("Reset all", () =>
        {
            ControlBindings.ResetAll();
            _message.Text = "All controls are back on their defaults.";
            _signature = "";
        }, small: false);
        _body.AddChild(resetAll);
        resetAll.Position = new Vector2(360, y + 4);
        resetAll.Size = new Vector2(84, 15);

        if (_pendingSwap is { } swap)
        {
            var swapButton = UiKit.Button("Swap", () =>
            {
                // The swap uses the action and event captured when the conflict was reported, not
                // whatever row is waiting now.
                ControlBindings.Rebind(swap.Action, swap.Event, swap: true);
                _message.Text = "Swapped.";
                _pendingSwap = null;
                _signature = "";
            }, small: false);
            _body.AddChild(swapButton);
            swapButton.Position = new Vector2(150, y + 4);
            swapButton.Size = new Vector2(60, 15);
        }

        // A problem with the saved controls is shown whenever no other message is, rather than
        // left for the player to diagnose from keys that quietly do not do what they remember.
        var saveProblem = ControlBindings.OverridesError;
        if (saveProblem is not null && _message.Text == "")
        {
            _message.Text = "Saved controls: " + saveProblem;
        }
    }
}
