using Quavenia.Protocol;
using Quavenia.Domain;

namespace Quavenia.Client;

/// <summary>One quick-bar slot: its binding, its state, and whether there is anything to use at all.</summary>
public sealed record SlotCue(int Slot, string Name, string State, bool Usable);
