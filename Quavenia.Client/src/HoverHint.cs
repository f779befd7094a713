namespace Quavenia.Client;

/// <summary>
/// Actionable and Valid are independent: None is valid but not actionable.
/// </summary>
public readonly record struct HoverHint(CursorMode Mode, bool Actionable, bool Valid, string? Reason, string Label)
{
    /// <summary>A quiet, valid idle cursor: no reason to show and an empty label.</summary>
    public static readonly HoverHint None = new(CursorMode.Pointer, false, true, null, "");
}
