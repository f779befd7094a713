/*
 * Defines the mine protocol's message records. Only the telegraph record checks its fields, in a
 * constructor that JSON deserialization also uses, so an invalid telegraph cannot be built either
 * way. The player, goblin and slot records accept any values.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quavenia.Domain;
using Quavenia.World;
using Quavenia.Inventory;

namespace Quavenia.Protocol;

public sealed record MineTelegraphMessage
{
    /// <summary>
    /// Marked for System.Text.Json so that deserialized telegraphs pass the same checks; if any
    /// check fails, deserialization fails.
    /// </summary>
    [JsonConstructor]
    public MineTelegraphMessage(
        string sourceId, string attack, byte kind, int centerX, int centerY, int radius,
        int reach, int halfHeight, int facing, long startTick, long activeStartTick, long activeEndTick,
        string? targetId)
    {
        // Kind must be 0 to 2, facing -1 to 1, and radius, reach and half height non-negative.
        // Ticks must not decrease: 10, 12, 12 passes, and 10, 9 fails. The center coordinates are
        // not checked and may be negative.
        if (!MineProtocol.IsId(sourceId) || !MineProtocol.IsId(attack) || kind > 2 || radius < 0 || reach < 0 || halfHeight < 0
            || facing < -1 || facing > 1
            || startTick < 0 || activeStartTick < startTick || activeEndTick < activeStartTick
            || (targetId is not null && !MineProtocol.IsId(targetId)))
            throw new ArgumentException("Mine telegraph fields are invalid.");

        SourceId = sourceId;
        Attack = attack;
        Kind = kind;
        CenterX = centerX;
        CenterY = centerY;
        Radius = radius;
        Reach = reach;
        HalfHeight = halfHeight;
        Facing = facing;
        StartTick = startTick;
        ActiveStartTick = activeStartTick;
        ActiveEndTick = activeEndTick;
        TargetId = targetId;
    }

    public string SourceId { get; }
    public string Attack { get; }
    public byte Kind { get; }
    public int CenterX { get; }
    public int CenterY { get; }
    public int Radius { get; }
    public int Reach { get; }
    public int HalfHeight { get; }
    public int Facing { get; }
    public long StartTick { get; }
    public long ActiveStartTick { get; }
    public long ActiveEndTick { get; }
    public string? TargetId { get; }
}
public sealed record MinePlayerMessage(string Id, byte Role, int X, int Health, int MaximumHealth, bool Alive, bool Connected, bool Airborne, int Shield);
public sealed record MineGoblinMessage(string Id, int X, int Health, int MaximumHealth);
public sealed record MineSlotMessage(int Slot, string AbilityId, string Name, int ReadyInTicks, bool Affordable, bool Unlocked);
