/*
 * Immutable snapshot records describing a mine encounter: every player in the group, the viewing
 * player's own ability slots and resources, and the goblins. Each record has a constructor that
 * copies its arguments into init-only properties, so instances are fixed once built but can be
 * varied with `with` expressions. Each also has a Deconstruct method, so a view can be unpacked
 * into a tuple or matched positionally.
 */
using System.Collections.Generic;

namespace Quavenia.Simulation.Group;

public sealed record MinePlayerView
{
   /// <summary>
   /// Values are stored exactly as given, with no range or null checks, so a Health above
   /// MaximumHealth or a negative Shield passes through unchanged.
   /// </summary>
   public MinePlayerView(string Id, CombatRole Role, int XPixels, int Health, int MaximumHealth, bool Alive, bool Connected, bool Airborne, int Shield)
   {
      this.Id = Id;
      this.Role = Role;
      this.XPixels = XPixels;
      this.Health = Health;
      this.MaximumHealth = MaximumHealth;
      this.Alive = Alive;
      this.Connected = Connected;
      this.Airborne = Airborne;
      this.Shield = Shield;
   }
   public string Id { get; init; }

   public CombatRole Role { get; init; }

   public int XPixels { get; init; }

   public int Health { get; init; }

   public int MaximumHealth { get; init; }

   public bool Alive { get; init; }

   public bool Connected { get; init; }

   public bool Airborne { get; init; }

   public int Shield { get; init; }

   /// <summary>
   /// The out parameters follow the constructor's parameter order, so `var (id, role, x, ...) =
   /// view` and positional patterns read fields in that order; reordering one without the other
   /// breaks callers that deconstruct.
   /// </summary>
   public void Deconstruct(out string Id, out CombatRole Role, out int XPixels, out int Health, out int MaximumHealth, out bool Alive, out bool Connected, out bool Airborne, out int Shield)
   {
      Id = this.Id;
      Role = this.Role;
      XPixels = this.XPixels;
      Health = this.Health;
      MaximumHealth = this.MaximumHealth;
      Alive = this.Alive;
      Connected = this.Connected;
      Airborne = this.Airborne;
      Shield = this.Shield;
   }
}

public sealed record SlotView
{
   /// <summary>
   /// ReadyInTicks, Affordable and Unlocked are independent values with no combined flag, so a
   /// caller deciding whether a slot can be used must check all three itself.
   /// </summary>
   public SlotView(int Slot, string AbilityId, string Name, int ReadyInTicks, bool Affordable, bool Unlocked)
   {
      this.Slot = Slot;
      this.AbilityId = AbilityId;
      this.Name = Name;
      this.ReadyInTicks = ReadyInTicks;
      this.Affordable = Affordable;
      this.Unlocked = Unlocked;
   }
   public int Slot { get; init; }

   public string AbilityId { get; init; }

   public string Name { get; init; }

   public int ReadyInTicks { get; init; }

   public bool Affordable { get; init; }

   public bool Unlocked { get; init; }

   public void Deconstruct(out int Slot, out string AbilityId, out string Name, out int ReadyInTicks, out bool Affordable, out bool Unlocked)
   {
      Slot = this.Slot;
      AbilityId = this.AbilityId;
      Name = this.Name;
      ReadyInTicks = this.ReadyInTicks;
      Affordable = this.Affordable;
      Unlocked = this.Unlocked;
   }
}

public sealed record SelfView
{
   /// <summary>
   /// Record equality compares Slots with the list's own Equals, which for ordinary lists means by
   /// reference, so two views holding equal slots in different list instances are not equal.
   /// </summary>
   public SelfView(IReadOnlyList<SlotView> Slots, int Stamina, int Guard, int Focus, int DodgeReadyInTicks)
   {
      this.Slots = Slots;
      this.Stamina = Stamina;
      this.Guard = Guard;
      this.Focus = Focus;
      this.DodgeReadyInTicks = DodgeReadyInTicks;
   }
   public IReadOnlyList<SlotView> Slots { get; init; }

   public int Stamina { get; init; }

   public int Guard { get; init; }

   public int Focus { get; init; }

   public int DodgeReadyInTicks { get; init; }

   public void Deconstruct(out IReadOnlyList<SlotView> Slots, out int Stamina, out int Guard, out int Focus, out int DodgeReadyInTicks)
   {
      Slots = this.Slots;
      Stamina = this.Stamina;
      Guard = this.Guard;
      Focus = this.Focus;
      DodgeReadyInTicks = this.DodgeReadyInTicks;
   }
}

public sealed record MineGoblinView
{
   /// <summary>
   /// Unlike MinePlayerView, this has no alive or role fields, only id, position and health.
   /// </summary>
   public MineGoblinView(string Id, int XPixels, int Health, int MaximumHealth)
   {
      this.Id = Id;
      this.XPixels = XPixels;
      this.Health = Health;
      this.MaximumHealth = MaximumHealth;
   }
   public string Id { get; init; }

   public int XPixels { get; init; }

   public int Health { get; init; }

   public int MaximumHealth { get; init; }

   public void Deconstruct(out string Id, out int XPixels, out int Health, out int MaximumHealth)
   {
      Id = this.Id;
      XPixels = this.XPixels;
      Health = this.Health;
      MaximumHealth = this.MaximumHealth;
   }
}
