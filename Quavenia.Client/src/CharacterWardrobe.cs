/*
 * Builds a small appearance-preview panel that F2 shows and hides, with one switch per armour
 * piece or hair and a weapon drop-down. Every control acts on the character returned by Subject,
 * fetched again at each event. It copies that character's current appearance with one field
 * changed and passes the copy to ApplyAppearance.
 */
using Godot;

namespace Quavenia.Client;

public partial class CharacterWardrobe : CanvasLayer
{
    /// <summary>
    /// Called in _Ready to read each switch's starting state, so it must be set before the node
    /// enters the tree.
    /// </summary>
    public Func<LayeredCharacter> Subject { get; set; } = null!;
    private PanelContainer _panel = null!;
    public override void _Ready()
    {
        Layer = 8;
        var hint = new Label{Text="F2 appearance preview",Position=new Vector2(475,12),MouseFilter=Control.MouseFilterEnum.Ignore};hint.AddThemeFontSizeOverride("font_size",10);AddChild(hint);
        // The panel starts hidden; only the F2 handler in _Input changes its visibility.
        _panel=new(){Position=new(456,38),Size=new(176,245),Visible=false};
        var backing=new StyleBoxFlat{BgColor=new("15252b"),BorderColor=new("3d6b70"),ContentMarginLeft=10,ContentMarginRight=10,ContentMarginTop=8,ContentMarginBottom=8};
        backing.SetBorderWidthAll(1);_panel.AddThemeStyleboxOverride("panel",backing);AddChild(_panel);
        var box=new VBoxContainer();_panel.AddChild(box);AddLabel(box,"APPEARANCE PREVIEW",11);AddLabel(box,"Local only / no item stats",9);
        Toggle(box,"Hair",a=>a.Hair,(a,v)=>a with{Hair=v});Toggle(box,"Iron helmet",a=>a.Helmet,(a,v)=>a with{Helmet=v});
        Toggle(box,"Iron chest",a=>a.Chest,(a,v)=>a with{Chest=v});Toggle(box,"Iron leggings",a=>a.Legs,(a,v)=>a with{Legs=v});Toggle(box,"Iron boots",a=>a.Boots,(a,v)=>a with{Boots=v});
        var option=new OptionButton();option.AddThemeFontSizeOverride("font_size",11);
        foreach(var name in Enum.GetNames<CharacterWeapon>())option.AddItem(name);
        // Items are added in Enum.GetNames order, and the chosen item index is cast straight to
        // CharacterWeapon.
        option.ItemSelected+=i=>Subject().ApplyAppearance(Subject().Appearance with{Weapon=(CharacterWeapon)i});
        box.AddChild(option);AddLabel(box,"F2 closes this preview",9);
    }
    private static void AddLabel(VBoxContainer box,string text,int size){var l=new Label{Text=text};l.AddThemeFontSizeOverride("font_size",size);box.AddChild(l);}
    /// <summary>
    /// Reads the switch's initial state once from the current appearance, then on each toggle
    /// writes a fresh copy through the write delegate.
    /// </summary>
    private void Toggle(VBoxContainer box,string text,Func<CharacterAppearance,bool> read,Func<CharacterAppearance,bool,CharacterAppearance> write)
    {var b=new CheckButton{Text=text,ButtonPressed=read(Subject().Appearance)};b.AddThemeFontSizeOverride("font_size",11);b.Toggled+=v=>Subject().ApplyAppearance(write(Subject().Appearance,v));box.AddChild(b);}
    public override void _Input(InputEvent e)
    {
        // Echo is excluded, so holding F2 flips the panel only once, and the key is marked handled
        // so other nodes never see it.
        if(e is InputEventKey{Pressed:true,Echo:false,PhysicalKeycode:Key.F2}){_panel.Visible=!_panel.Visible;GetViewport().SetInputAsHandled();}
    }
}
