/*
 * Sets crafting size limits and the accepted action names, and validates recipe book requests.
 * RecipeBookRequest checks its fields in its JSON constructor, so deserializing bad input throws
 * instead of producing a request.
 */
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public static class CraftingProtocol
{
    public const int MaximumRecipes = 12, MaximumBytes = 65_536, MaximumRequestBytes = 1024;
    public static readonly IReadOnlyList<string> Actions = ["craft", "collect", "dismantle", "attachment_craft", "attachment_install", "brew", "repair", "buy"];
    /// <summary>
    /// Allows 1 to 64 lowercase ASCII letters, digits or underscores: "iron_ore" passes, while
    /// "Iron" or null fails.
    /// </summary>
    internal static bool IsId(string? id) => id is { Length: > 0 and <= 64 } &&
        id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');
}

public sealed record RecipeBookRequest
{
    public ProtocolVersion ProtocolVersion { get; }
    public int Page { get; }
    public string Kind { get; }
    [JsonConstructor]
    public RecipeBookRequest(ProtocolVersion protocolVersion, int page = 0, string? kind = "")
    {
        EconomyProtocol.Require(protocolVersion);
        // Kind must be empty or listed in RecipeBookBuilder.Kinds, and null is refused.
        if (page is < 0 or > 200 || kind is null || (kind != "" && !RecipeBookBuilder.Kinds.Contains(kind)))
            throw new ArgumentException("Recipe book request fields are invalid.");
        (ProtocolVersion, Page, Kind) = (protocolVersion, page, kind);
    }
}

public sealed record RecipeIngredientMessage(string MaterialId, int Need, int Have);
