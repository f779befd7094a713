/*
 * Defines three immutable crafting messages: a recipe book snapshot, a craft request and a craft
 * result. Each JSON constructor first checks the protocol version through EconomyProtocol.Require,
 * then validates every field and throws ArgumentException before any property is assigned. Because
 * System.Text.Json builds these records through the constructors marked JsonConstructor, a
 * malformed payload fails during deserialization. Identifier-shaped strings are checked with
 * CraftingProtocol.IsId, and actions must appear in CraftingProtocol.Actions.
 */
namespace Quavenia.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Quavenia.Domain;

public sealed record RecipeBookMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public IReadOnlyList<ProfessionMessage> Professions { get; }
    public IReadOnlyList<StationMessage> Stations { get; }
    public IReadOnlyList<RecipeMessage> Recipes { get; }
    public IReadOnlyList<CraftJobMessage> Jobs { get; }
    /// <summary>
    /// May exceed the number of recipes in this message, but never be smaller than it, and never
    /// above 1000.
    /// </summary>
    public int TotalDiscovered { get; }
    public long Gold { get; }
    public int Page { get; }
    /// <summary>
    /// Empty, or one of RecipeBookBuilder.Kinds.
    /// </summary>
    public string Kind { get; }

    [JsonConstructor]
    public RecipeBookMessage(ProtocolVersion protocolVersion,
        IReadOnlyList<ProfessionMessage> professions, IReadOnlyList<StationMessage> stations,
        IReadOnlyList<RecipeMessage> recipes, IReadOnlyList<CraftJobMessage> jobs,
        int totalDiscovered, long gold, int page = 0, string kind = "")
    {
        EconomyProtocol.Require(protocolVersion);
        // Each list is null-checked before its Count or Any in the same short-circuiting chain, so
        // a null list is rejected without being dereferenced. For example, 30 recipes with
        // totalDiscovered 25 is rejected. In each grade, CanCraft must equal Blocker being null: a
        // craftable grade has no blocker, and a blocked grade needs an id-shaped blocker. An empty
        // Attachment passes, and any other attachment must be an id.
        if (professions is null || professions.Count > 4 || stations is null || stations.Count > 8 ||
            recipes is null || recipes.Count > CraftingProtocol.MaximumRecipes || jobs is null || jobs.Count > 8 ||
            totalDiscovered < recipes.Count || totalDiscovered > 1000 || gold < 0 || page is < 0 or > 200 ||
            kind is null || kind != "" && !RecipeBookBuilder.Kinds.Contains(kind) ||
            professions.Any(p => !CraftingProtocol.IsId(p.Profession) || p.Level is < 1 or > 200 || p.Experience < 0) ||
            stations.Any(s => s.StationId == Guid.Empty || !CraftingProtocol.IsId(s.Kind) ||
                s.Attachments is null || s.Attachments.Count > 4 || s.Attachments.Any(a => !CraftingProtocol.IsId(a))) ||
            jobs.Any(j => j.CraftId == Guid.Empty || !CraftingProtocol.IsId(j.ItemId) || !CraftingProtocol.IsId(j.Rarity) || j.ReadyInSeconds < 0) ||
            recipes.Any(r => !CraftingProtocol.IsId(r.Id) || !CraftingProtocol.IsId(r.Kind) || r.Tier is < 0 or > 4 ||
                r.Grades is null || r.Grades.Count is < 1 or > 4 ||
                r.Grades.Any(g => !CraftingProtocol.IsId(g.Rarity) || g.GradeName is null || g.GradeName.Length > 24 ||
                    g.RequiredLevel is < 1 or > 200 || !CraftingProtocol.IsId(g.Station) ||
                    g.Attachment is null || g.Attachment != "" && !CraftingProtocol.IsId(g.Attachment) ||
                    g.TimerSeconds is < 0 or > 3600 || g.GoldFee < 0 || g.Ingredients is null || g.Ingredients.Count > 8 ||
                    g.Ingredients.Any(i => !CraftingProtocol.IsId(i.MaterialId) || i.Need < 1 || i.Have < 0) ||
                    g.Blocker is not null && !CraftingProtocol.IsId(g.Blocker) || g.CanCraft != (g.Blocker is null))))
            throw new ArgumentException("Recipe book fields are invalid.");
        // Assigned only after every check above has passed, so a constructed book always satisfies
        // them.
        ProtocolVersion = protocolVersion; Professions = professions; Stations = stations;
        Recipes = recipes; Jobs = jobs; TotalDiscovered = totalDiscovered; Gold = gold;
        Page = page; Kind = kind;
    }
}

public sealed record CraftRequestMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public string Action { get; }
    public string Id { get; }
    public string Rarity { get; }
    public Guid StationId { get; }

    [JsonConstructor]
    public CraftRequestMessage(ProtocolVersion protocolVersion, Guid operationId, string action,
        string id, string rarity, Guid stationId)
    {
        EconomyProtocol.Require(protocolVersion);
        // The id test is written out inline: 1 to 64 characters, each a lowercase ASCII letter, a
        // digit, '_' or '-'. Rarity may be empty; otherwise it must pass IsId. StationId is not
        // checked here.
        if (operationId == Guid.Empty || action is null || !CraftingProtocol.Actions.Contains(action) ||
            id is null || id.Length is < 1 or > 64 || !id.All(c =>
                c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-') ||
            rarity is null || (rarity != "" && !CraftingProtocol.IsId(rarity)))
            throw new ArgumentException("Craft request fields are invalid.");
        ProtocolVersion = protocolVersion; OperationId = operationId; Action = action;
        Id = id; Rarity = rarity; StationId = stationId;
    }
}

public sealed record CraftResultMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public string Action { get; }
    public bool Accepted { get; }
    /// <summary>
    /// Null exactly when Accepted is true.
    /// </summary>
    public string? RejectionCode { get; }
    public bool IsReplay { get; }
    public string Detail { get; }
    /// <summary>
    /// Never negative, as checked in the constructor.
    /// </summary>
    public long ReadyInSeconds { get; }
    public int Experience { get; }

    [JsonConstructor]
    public CraftResultMessage(ProtocolVersion protocolVersion, Guid operationId, string action,
        bool accepted, string? rejectionCode, bool isReplay, string detail, long readyInSeconds, int experience)
    {
        EconomyProtocol.Require(protocolVersion);
        // Accepted must match a null RejectionCode, so "accepted with a code" and "rejected
        // without one" both throw. Detail may be empty but is capped at 64 characters.
        if (operationId == Guid.Empty || action is null || detail is null || detail.Length > 64 ||
            !CraftingProtocol.Actions.Contains(action) || accepted != (rejectionCode is null) ||
            rejectionCode is not null && !CraftingProtocol.IsId(rejectionCode) ||
            readyInSeconds < 0 || experience < 0) throw new ArgumentException("Craft result fields are invalid.");
        ProtocolVersion = protocolVersion; OperationId = operationId; Action = action; Accepted = accepted;
        RejectionCode = rejectionCode; IsReplay = isReplay; Detail = detail;
        ReadyInSeconds = readyInSeconds; Experience = experience;
    }
}
