/*
 * Four sign-in tones, numbered from zero, so an unset value reads as Neutral.
 */
#nullable enable

namespace Quavenia.Client;

public enum SignInTone
{
    Neutral,
    Busy,
    Good,
    Problem,
}
