/*
 * Provides an on-screen chat overlay: Enter opens a single-line input, Escape closes it, and
 * submitted text goes through ChatInput.Parse. Parse errors are only printed locally, empty
 * results are dropped, and any other result is handed to the Submit hook given at construction.
 * Messages are kept in a rolling list, and the log shows only the newest few.
 */
using Godot;
using Quavenia.Domain;
namespace Quavenia.Client;
public sealed partial class ChatBox : CanvasLayer
{
    private const int MaximumLines=60;
    private readonly List<string> _lines=[];
    private readonly Hooks _hooks;
    private RichTextLabel _log=null!;private LineEdit _input=null!;
    /// <summary>
    /// True only while the input line is shown and holds keyboard focus.
    /// </summary>
    public bool Typing=>_input is{Visible:true}&&_input.HasFocus();
    public IReadOnlyList<string> Lines=>_lines;
    public ChatBox(Hooks hooks)=>_hooks=hooks;
    public override void _Ready()
    {
        Layer=40;
        _log=new(){ScrollActive=false,MouseFilter=Control.MouseFilterEnum.Ignore,AutowrapMode=TextServer.AutowrapMode.WordSmart};
        _log.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomLeft);_log.OffsetLeft=8;_log.OffsetTop=-190;_log.OffsetRight=348;_log.OffsetBottom=-34;
        _log.AddThemeFontSizeOverride("normal_font_size",11);_log.AddThemeColorOverride("default_color",new Color(.95f,.95f,.9f));
        _log.AddThemeColorOverride("font_outline_color",new Color(0,0,0,.9f));_log.AddThemeConstantOverride("outline_size",3);AddChild(_log);
        _input=new(){Visible=false,MaxLength=200,PlaceholderText="Say, or /p /w /e /friend /block"};
        _input.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomLeft);_input.OffsetLeft=8;_input.OffsetTop=-30;_input.OffsetRight=348;_input.OffsetBottom=-6;
        _input.TextSubmitted+=Submit;AddChild(_input);Refresh();
    }
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Enter only opens the box when it is hidden, so the Enter that submits text does not
        // reopen it.
        if(@event is InputEventKey{Pressed:true,Echo:false}k&&(k.Keycode==Key.Enter||k.Keycode==Key.KpEnter)&&!_input.Visible){Open();GetViewport().SetInputAsHandled();}
    }
    public override void _Input(InputEvent @event)
    {
        // Handled in _Input so Escape closes the box before the focused LineEdit receives it.
        if(_input is{Visible:true}&&@event is InputEventKey{Pressed:true}k&&k.Keycode==Key.Escape){Close();GetViewport().SetInputAsHandled();}
    }
    public void Open(){_input.Visible=true;_input.Text="";_input.GrabFocus();}
    public void Close(){_input.ReleaseFocus();_input.Visible=false;}
    private void Submit(string typed)
    {
        // Closes before acting on the result, so the input hides even when parsing reports an
        // error.
        var result=ChatInput.Parse(typed);Close();
        if(result.Kind==ChatInputKind.Error){AddLine(result.Error??"");return;}
        if(result.Kind!=ChatInputKind.Nothing)_hooks.Submit(result);
    }
    /// <summary>
    /// Keeps at most 60 lines: adding a 61st drops the oldest.
    /// </summary>
    public void AddLine(string line){_lines.Add(line);if(_lines.Count>MaximumLines)_lines.RemoveAt(0);Refresh();}
    private void Refresh()
    {
        // Lines added before _Ready are kept and appear when _Ready calls Refresh.
        if(_log is null)return;
        // Only the last 10 stored lines are shown; with 60 stored, the first 50 are skipped.
        _log.Text=string.Join('\n',_lines.Skip(Math.Max(0,_lines.Count-10)));
    }
    public sealed record Hooks(Action<ChatInputResult> Submit);
}
