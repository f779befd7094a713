using System;
using Quavenia.Inventory;

namespace Quavenia.Client;

/// <summary>One equipment slot row for the loadout menu.</summary>
public sealed record SlotRow(string Slot, string Label, string ItemName, string Rarity, Guid? InstanceId, bool Filled);
