/*
 * The sign-in screen is built from a pure mapping plus a Godot layer that applies it.
 * SignInScreenModel.Describe turns a SignInPhase into a SignInView, which holds the headline,
 * detail, tone and which actions are allowed. SignInScreen builds a fixed 640x360 layout in _Ready
 * and then funnels every state change through Show. Show applies the view to the labels and
 * buttons. Button presses and the ui_cancel action only raise events, and the subscriber decides
 * what happens next. The controls are only assigned in _Ready, so Show and the text properties
 * depend on _Ready having run first.
 */
using Godot;
using System;

namespace Quavenia.Client;

public enum SignInPhase
{
    Idle,
    WaitingForBrowser,
    Finishing,
    Failed,
    Cancelled,
    AccountCreated,
    WelcomeBack
}

public enum SignInTone
{
    Neutral,
    Busy,
    Good,
    Problem
}

/// <summary>
/// Show reads Headline, Detail, Tone, CanStart and CanCancel from this record. An empty Headline
/// hides the headline label entirely.
/// </summary>
public readonly record struct SignInView(
    string Headline,
    string Detail,
    SignInTone Tone,
    bool CanStart,
    bool CanCancel,
    bool CanQuit);

/// <summary>
/// Wordings for the sign-in screen. Plain spoken English that says what each state
/// means and what happens next.
/// </summary>
public static class SignInScreenModel
{
    public const string Title = "WEALDBOUND";
    public const string Subtitle = "Sign in to start playing";
    public const string AccountNote =
        "New here? Your Wealdbound account is created automatically the first time you sign in. " +
        "We keep only a scrambled copy of your sign-in ID. No email, no name, no password.";
    public const string DiscordButton = "Continue with Discord";
    public const string SteamButton = "Steam sign-in (coming soon)";

    /// <summary>
    /// The failure text is consulted only for the Failed phase. An undefined value cast to
    /// SignInPhase reaches the default branch and throws.
    /// </summary>
    public static SignInView Describe(SignInPhase phase, string? failure = null)
    {
        switch (phase)
        {
            // The empty headline here is what makes Show hide the headline label on the idle
            // screen.
            case SignInPhase.Idle:
                return new SignInView(
                    "",
                    "Your browser opens so you can approve Wealdbound once. You come straight back here.",
                    SignInTone.Neutral, CanStart: true, CanCancel: false, CanQuit: false);
            case SignInPhase.WaitingForBrowser:
                return new SignInView(
                    "Waiting for Discord...",
                    "Finish signing in in your browser, then return to this window.",
                    SignInTone.Busy, CanStart: false, CanCancel: true, CanQuit: true);
            case SignInPhase.Finishing:
                return new SignInView(
                    "Signing you in...",
                    "Checking with Discord. This takes a moment.",
                    SignInTone.Busy, CanStart: false, CanCancel: false, CanQuit: true);
            case SignInPhase.Failed:
                return new SignInView(
                    "Could not sign in.",
                    Clean(failure) ?? "Something went wrong. Try again.",
                    SignInTone.Problem, CanStart: true, CanCancel: false, CanQuit: false);
            case SignInPhase.Cancelled:
                return new SignInView(
                    "Sign-in cancelled.",
                    "Nothing was changed. Continue with Discord when you are ready.",
                    SignInTone.Neutral, CanStart: true, CanCancel: false, CanQuit: false);
            case SignInPhase.AccountCreated:
                return new SignInView(
                    "Account created.",
                    "Welcome to Wealdbound. Connecting to the world...",
                    SignInTone.Good, CanStart: false, CanCancel: false, CanQuit: true);
            case SignInPhase.WelcomeBack:
                return new SignInView(
                    "Welcome back.",
                    "Connecting to the world...",
                    SignInTone.Good, CanStart: false, CanCancel: false, CanQuit: true);
            default:
                throw new ArgumentOutOfRangeException(nameof(phase));
        }
    }

    /// <summary>
    /// A leading icon conveys success, information, warning and failure without
    /// depending on colour alone. The colour override is the primary tint.
    /// </summary>
    public static string Mark(SignInTone tone) => tone switch
    {
        SignInTone.Problem => "[!] ",
        SignInTone.Good => "[OK] ",
        SignInTone.Busy => "[...] ",
        _ => ""
    };

    /// <summary>
    /// Text is split on CR, LF and tab with empty pieces dropped, then rejoined with single spaces,
    /// so "a\r\n\tb" becomes "a b". Ordinary repeated spaces are left as they are. Results over 140
    /// characters keep 137 characters plus "...", so a 200-character message comes out exactly 140
    /// long.
    /// </summary>
    public static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var collapsed = string.Join(' ', text.Split(
            new[] { '\r', '\n', '\t' },
            StringSplitOptions.RemoveEmptyEntries)).Trim();
        return collapsed.Length <= 140 ? collapsed : collapsed[..137] + "...";
    }
}

/// <summary>
/// The first screen a user meets: an explanation and one obvious way forward. Nothing
/// here knows how the sign-in is verified — it raises events and the caller does the work.
/// </summary>
public partial class SignInScreen : CanvasLayer
{
    /// <summary>
    /// These fields are assigned only in _Ready. Calling Show or reading HeadlineText, DetailText
    /// or DiscordEnabled before the node is ready dereferences null.
    /// </summary>
    private Label _headline = null!;
    private Label _detail = null!;
    private Button _discord = null!;
    private Button _cancel = null!;
    private TextureRect _icon = null!;
    /// <summary>
    /// Starts at Idle and is overwritten by each Show call, so Phase reports the last state
    /// requested.
    /// </summary>
    private SignInPhase _phase = SignInPhase.Idle;

    public event Action? DiscordRequested;
    public event Action? CancelRequested;
    public event Action? QuitRequested;

    public SignInPhase Phase => _phase;
    public string HeadlineText => _headline.Text;
    public string DetailText => _detail.Text;
    public bool DiscordEnabled => !_discord.Disabled;

    /// <summary>
    /// A high layer index draws this screen above canvas layers with a lower Layer value.
    /// </summary>
    public SignInScreen() { Layer = 60; }

    public override void _Ready()
    {
        // The backdrop covers the whole 640x360 view, and MouseFilter Stop keeps clicks from
        // reaching anything underneath.
        var dim = new ColorRect
        {
            Color = new Color("120d09"),
            Position = Vector2.Zero,
            Size = new Vector2(640, 360),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        AddChild(dim);

        // The panel is centred: (640-328)/2 = 156 and (360-268)/2 = 46.
        var panel = UiKit.Panel(this, new Vector2(156, 46), new Vector2(328, 268), legacy: false);

        var title = UiKit.Label(panel, new Vector2(0, 12), 16, UiKit.Gold);
        title.Text = SignInScreenModel.Title;
        title.Size = new Vector2(328, 20);
        title.HorizontalAlignment = HorizontalAlignment.Center;

        var subtitle = UiKit.Label(panel, new Vector2(0, 36), 10, UiKit.Text);
        subtitle.Text = SignInScreenModel.Subtitle;
        subtitle.Size = new Vector2(328, 14);
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;

        Wrap(
            UiKit.Label(panel, new Vector2(16, 58), 9, UiKit.TextDim),
            new Vector2(296, 44),
            SignInScreenModel.AccountNote);

        // The lambda reads the event at press time, so handlers subscribed after _Ready still
        // receive the press.
        _discord = UiKit.Button(SignInScreenModel.DiscordButton, () => DiscordRequested?.Invoke());
        _discord.Name = "DiscordButton";
        panel.AddChild(_discord);
        _discord.Position = new Vector2(16, 112);
        _discord.Size = new Vector2(296, 24);

        // Steam is roadmap, not something to click and find broken: the game has no Steam
        // client yet. It says exactly that.
        var steam = UiKit.Button(SignInScreenModel.SteamButton, () => { }, primary: false);
        steam.Name = "SteamButton";
        steam.Disabled = true;
        panel.AddChild(steam);
        steam.Position = new Vector2(16, 142);
        steam.Size = new Vector2(296, 24);

        // The icon sits where the headline is drawn, and Show hides it on every call.
        _icon = UiKit.IconRect(panel, UiKit.Icon.Online, new Vector2(16, 176));

        _headline = UiKit.Label(panel, new Vector2(16, 175), 10, UiKit.Text);
        _headline.Size = new Vector2(296, 14);

        _detail = UiKit.Label(panel, new Vector2(16, 192), 9, UiKit.TextDim);
        Wrap(_detail, new Vector2(296, 36), "");

        _cancel = UiKit.Button("Cancel", () => CancelRequested?.Invoke());
        _cancel.Name = "CancelButton";
        panel.AddChild(_cancel);
        _cancel.Position = new Vector2(16, 240);
        _cancel.Size = new Vector2(92, 18);

        var quit = UiKit.Button("Quit game", () => QuitRequested?.Invoke());
        quit.Name = "QuitButton";
        panel.AddChild(quit);
        quit.Position = new Vector2(220, 240);
        quit.Size = new Vector2(92, 18);

        // This runs last because Show writes to every control created above.
        Show(SignInPhase.Idle);
    }

    /// <summary>Present one of the screen's honest states.</summary>
    public void Show(SignInPhase phase, string? failure = null)
    {
        _phase = phase;
        var view = SignInScreenModel.Describe(phase, failure);

        // The tone mark is prefixed to the headline, so Failed shows "[!] Could not sign in."
        // while Idle's Neutral tone adds nothing.
        _headline.Text = SignInScreenModel.Mark(view.Tone) + view.Headline;
        _detail.Text = view.Detail;
        // The size is reapplied after the text change so the detail keeps its 296x36 box.
        _detail.Size = new Vector2(296, 36);

        // Visibility is tested on the raw headline, not the prefixed text, so an empty headline
        // stays hidden whatever the tone.
        _headline.Visible = view.Headline.Length > 0;
        _icon.Visible = false;

        _headline.AddThemeColorOverride("font_color", view.Tone switch
        {
            SignInTone.Problem => UiKit.Bad,
            SignInTone.Good => UiKit.Good,
            SignInTone.Busy => UiKit.Gold,
            _ => UiKit.Text
        });

        // The start and cancel buttons follow the view flags, while the quit button is left
        // enabled in every phase.
        _discord.Disabled = !view.CanStart;
        // Only Failed relabels the button, and every other phase restores the default wording.
        _discord.Text = phase == SignInPhase.Failed
            ? "Try again with Discord"
            : SignInScreenModel.DiscordButton;
        _cancel.Disabled = !view.CanCancel;

        // Focus moves to the start button only when it is enabled, so keyboard or gamepad confirm
        // can start sign-in straight away.
        if (view.CanStart) _discord.GrabFocus();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Escape, or whatever ui_cancel maps to, acts only while Cancel is enabled, which per
        // Describe is just WaitingForBrowser. Marking the input handled stops other nodes from
        // also reacting.
        if (e.IsActionPressed("ui_cancel") && !_cancel.Disabled)
        {
            GetViewport().SetInputAsHandled();
            CancelRequested?.Invoke();
        }
    }

    /// <summary>
    /// QueueFree deletes the node at the end of the current frame, not immediately.
    /// </summary>
    public void Close() => QueueFree();

    /// <summary>
    /// WordSmart wrapping with a fixed minimum width and zero minimum height lets the text wrap
    /// within the width. The size is set again after the text so the box stays at the requested
    /// size if the text change resized the label.
    /// </summary>
    private static void Wrap(Label label, Vector2 size, string text)
    {
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(size.X, 0);
        label.Size = size;
        label.Text = text;
        label.Size = size;
    }
}
