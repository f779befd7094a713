/*
 * Decides which guild roles may deposit, contribute, withdraw, manage projects or set policy, and
 * checks a project bill. Validation returns null when the bill passes, or the short code of the
 * first rule it breaks, so an invalid kind outranks every bill error.
 */
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

public static class GuildStorageRules
{
    private static readonly Regex KindPattern = new("^[a-z0-9_]{3,48}$", RegexOptions.CultureInvariant);
    private static readonly Regex DefinitionPattern = new("^[a-zA-Z0-9._-]{1,96}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Any named role may deposit; a role value cast from an undefined number fails.
    /// </summary>
    public static bool CanDeposit(GuildRole role) => Enum.IsDefined(role);
    public static bool CanContribute(GuildRole role) => Enum.IsDefined(role);
    /// <summary>
    /// Rank follows the enum's underlying values: a role passes when its value is at or below the
    /// configured minimum.
    /// </summary>
    public static bool CanWithdraw(GuildRole role, GuildRole minimum) => Enum.IsDefined(role) && role <= minimum;
    public static bool CanManageProjects(GuildRole role) => role is GuildRole.Officer or GuildRole.Leader;
    public static bool CanSetPolicy(GuildRole role) => role == GuildRole.Leader;
    /// <summary>
    /// Ids are 1 to 96 letters, digits, dots, underscores or hyphens, and versions run from 1 to
    /// 65535.
    /// </summary>
    public static bool ValidDefinition(string definitionId, int contentVersion) =>
        definitionId is not null && DefinitionPattern.IsMatch(definitionId) && contentVersion is >= 1 and <= ushort.MaxValue;

    public static string? ValidateProject(string kind, IReadOnlyList<ProjectLineRequest> lines, long goldRequired)
    {
        if (kind is null || !KindPattern.IsMatch(kind)) return "project_kind_invalid";
        // A null line list counts as empty, so a gold-only bill can still pass.
        lines ??= Array.Empty<ProjectLineRequest>();
        if (goldRequired is < 0 or > GuildStorageLimits.MaximumGold) return "project_bill_invalid";
        // Zero lines and zero gold give project_bill_empty, while a negative amount has already
        // failed above.
        if (lines.Count == 0 && goldRequired == 0) return "project_bill_empty";
        if (lines.Count > GuildStorageLimits.MaximumProjectLines) return "project_bill_invalid";
        var lineBillKeys = new HashSet<(string DefinitionId, int ContentVersion)>();
        foreach (var line in lines)
        {
            if (!ValidDefinition(line.DefinitionId, line.ContentVersion)) return "project_bill_invalid";
            if (line.Required is < 1 or > GuildStorageLimits.MaximumLineQuantity || line.MaximumStack is < 1 or > 9999) return "project_bill_invalid";
            // Lines clash only on the same id and version, so one id at two versions is allowed.
            if (!lineBillKeys.Add((line.DefinitionId, line.ContentVersion))) return "project_bill_duplicate_line";
        }
        return null;
    }
}
