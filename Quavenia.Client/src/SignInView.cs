namespace Quavenia.Client;

/// <summary>What the sign-in door draws this frame. Pure data.</summary>
/// <param name="Headline">Big line.</param>
/// <param name="Detail">Small line.</param>
/// <param name="Tone">Colour intent.</param>
/// <param name="CanStart">Show the main "Sign in" button.</param>
/// <param name="CanCancel">Show "Cancel".</param>
/// <param name="Busy">Dim the main button now.</param>
public sealed record SignInView(
    string Headline,
    string Detail,
    SignInTone Tone,
    bool CanStart,
    bool CanCancel,
    bool Busy);
