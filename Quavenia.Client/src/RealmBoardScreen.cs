/*
 * Shows a toggleable gateway board listing realm cards from a RealmBoardModel, with a detail pane
 * for one selected realm. While the panel is visible, each frame calls the RequestBoard hook at
 * most once every 3000 ms and refreshes the countdown label. Rows rebuild only when a signature of
 * selection, receive time and realm count changes. Toggle and Select blank that signature to force
 * a rebuild. _Ready must run before Toggle or _Process, since both use _panel.
 */
using System;
using System.Linq;
using Godot;

namespace Quavenia.Client;

// The all-realms board. Open, closed, welcomed or locked are not judgements from
// here: the line under each realm is the sentence we would hear walking up to it.
// Selecting one shows its gateway week ahead.
public partial class RealmBoardScreen : CanvasLayer
{
    public sealed record Hooks(Action RequestBoard);

    private readonly RealmBoardModel _model;
    private readonly Hooks _hooks;
    private Panel _panel = null!;
    private Control _body = null!;
    private Label _detail = null!;
    private Label _reset = null!;
    /// <summary>
    /// Milliseconds from Time.GetTicksMsec; zero makes the next visible frame request at once.
    /// </summary>
    private double _nextRequestAt;
    public bool IsOpen => _panel.Visible;
    private string _selected = "";
    /// <summary>
    /// Last rendered signature; an empty string never matches a built one, so it forces a rebuild.
    /// </summary>
    private string _signature = "";
    public string Summary { get; private set; } = "";

    public RealmBoardScreen(RealmBoardModel model, Hooks hooks)
    {
        _model = model;
        _hooks = hooks;
        Layer = 23;
    }

    public override void _Ready()
    {
        _panel = UiKit.Panel(this, new Vector2(60, 20), new Vector2(520, 320), false);
        _panel.Visible = false;
        UiKit.Label(_panel, new Vector2(10, 8), 10, UiKit.Gold).Text = "GATEWAY BOARD";
        _reset = UiKit.Label(_panel, new Vector2(120, 9), 9, UiKit.TextDim);
        var close = UiKit.Button("Close [" + ControlBindings.Label("toggle_realms").Trim('[', ']') + "]",
            () => Toggle(false), false);
        _panel.AddChild(close);
        close.Position = new Vector2(430, 6); close.Size = new Vector2(80, 16);
        _body = new Control { MouseFilter = Control.MouseFilterEnum.Ignore,
            Position = new Vector2(0, 28) };
        _panel.AddChild(_body);
        _detail = UiKit.Label(_panel, new Vector2(262, 32), 9, UiKit.Text);
        _detail.Size = new Vector2(248, 280);
        _detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    }

    public void Toggle(bool? open = null)
    {
        _panel.Visible = open ?? !_panel.Visible;
        // Reopening therefore asks for the board and redraws on its first frame.
        _signature = ""; _nextRequestAt = 0;
    }

    public void Select(string realmId) { _selected = realmId; _signature = ""; }

    public override void _Process(double delta)
    {
        if (Input.IsActionJustPressed("toggle_realms")) Toggle();
        if (!_panel.Visible) return;
        double now = Time.GetTicksMsec();
        // For example, a request at now = 10000 sets 13000, so frames before 13000 send nothing.
        if (now >= _nextRequestAt) { _nextRequestAt = now + 3000; _hooks.RequestBoard(); }
        _reset.Text = _model.Countdown(now);
        // A null Board leaves the count part empty, so the board arriving still changes the
        // signature.
        string signature = _selected + "|" + _model.ReceivedAtMilliseconds + "|"
            + _model.Board?.Realms.Count;
        if (signature == _signature) return;
        _signature = signature;
        // QueueFree frees old rows only at the end of the frame; new rows are added alongside them
        // meanwhile.
        foreach (Node child in _body.GetChildren()) child.QueueFree();
        var cards = _model.Cards();
        // With no cards, rows stay cleared and Summary keeps its previous value.
        if (cards.Count == 0) { _detail.Text = "Asking the gateways..."; return; }
        // A missing or vanished selection falls back to the first card whose state is not "here";
        // if every card is "here", it falls back to the first card.
        if (_selected == "" || cards.All(c => c.RealmId != _selected))
            _selected = (cards.FirstOrDefault(c => c.State != "here") ?? cards[0]).RealmId;
        float y = 2;
        foreach (GateCard card in cards)
        {
            string id = card.RealmId; bool chosen = id == _selected;
            // Rows are 44 tall, stepped 48 apart: y = 2, 50, 98 and so on.
            var row = new GateRow(card, chosen) { Position = new Vector2(8, y),
                Size = new Vector2(246, 44), MouseFilter = Control.MouseFilterEnum.Stop };
            // Each row captures its own id, and Select blanks the signature, so the click redraws
            // on the next frame.
            row.GuiInput += e =>
            {
                if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) Select(id);
            };
            _body.AddChild(row);
            y += 48;
        }
        // Cannot throw, because the fallback above guarantees _selected names a card.
        GateCard shown = cards.First(c => c.RealmId == _selected);
        // The Where drops only an empty first line (a blank Name); blank separators at later
        // indexes stay.
        _detail.Text = string.Join("\n", new[] { shown.Name,
            shown.ColourName + " " + shown.Shape + " gateway: " + shown.Meaning,
            shown.StateText, shown.ThreatText + (shown.EliteText.Length > 0 ? ", " + shown.EliteText : "") }
            .Concat(new[] { "" }).Concat(shown.WeekLines)
            .Concat(shown.NextLines.Count > 0 ? new[] { "" }.Concat(shown.NextLines) : new string[0])
            .Where((l, i) => l.Length > 0 || i > 0));
        Summary = "Board|" + cards.Count + "|" + _selected;
    }
}
