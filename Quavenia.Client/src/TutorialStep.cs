/*
 * Six tutorial steps numbered zero to five in declaration order, Move first.
 */
#nullable enable

namespace Quavenia.Client;

public enum TutorialStep
{
    Move,
    Mine,
    Build,
    Craft,
    Fight,
    Store,
}
