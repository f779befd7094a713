/*
 * Applies guild rules as static checks: it validates and normalises guild names, decides invite
 * and role-change permissions, and picks a leader's successor. The check methods return an error
 * key string, or null when the action is allowed. The three name methods share one
 * trim-and-collapse-whitespace step, so NameKey is the lower-case form of NormaliseName's result.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

public static class GuildRules
{
    /// <summary>
    /// The pattern needs at least two characters, with a letter or digit at each end.
    /// </summary>
    private static readonly Regex NamePattern = new("^[A-Za-z0-9][A-Za-z0-9 '\\-]*[A-Za-z0-9]$", RegexOptions.CultureInvariant);
    public static string NameKey(string name) => Regex.Replace(name.Trim(), "\\s+", " ").ToLowerInvariant();
    public static string? ValidateName(string name, GuildPolicy policy)
    {
        if (string.IsNullOrWhiteSpace(name)) return "guild_name_invalid";
        var normalised = Regex.Replace(name.Trim(), "\\s+", " ");
        // Length is measured after collapsing, so "  A   B " becomes "A B", which has length 3.
        if (normalised.Length < policy.MinimumNameLength || normalised.Length > policy.MaximumNameLength) return "guild_name_invalid";
        return NamePattern.IsMatch(normalised) ? null : "guild_name_invalid";
    }
    public static string NormaliseName(string name) => Regex.Replace(name.Trim(), "\\s+", " ");
    public static bool CanInvite(GuildRole actor) => actor is GuildRole.Officer or GuildRole.Leader;
    /// <summary>
    /// The checks run in a fixed order: self-changes and a Leader target are refused before
    /// anything else, and an Officer may only promote a Member to Officer.
    /// </summary>
    public static string? CheckRoleChange(GuildRole actor, GuildRole target, GuildRole requested, bool sameCharacter)
    {
        if (sameCharacter) return "role_change_self";
        if (target == GuildRole.Leader) return "role_change_forbidden";
        if (actor == GuildRole.Member) return "role_change_forbidden";
        if (requested == target) return "role_unchanged";
        if (requested == GuildRole.Leader) return actor == GuildRole.Leader ? null : "role_change_forbidden";
        if (actor == GuildRole.Leader) return null;
        return target == GuildRole.Member && requested == GuildRole.Officer ? null : "role_change_forbidden";
    }
    public static GuildMember? SelectSuccessor(GuildSnapshot guild, DateTimeOffset now, GuildPolicy policy)
    {
        var leader = guild.Leader;
        // A successor is chosen only once the leader has been inactive for at least
        // LeaderInactivity.
        if (leader is null || now - leader.LastActiveAt < policy.LeaderInactivity) return null;
        var others = guild.Members.Where(m => m.CharacterId != leader.CharacterId).ToArray();
        if (others.Length == 0) return null;
        // Officers are preferred if any exist; the earliest joiner wins, and CharacterId breaks
        // ties.
        var candidates = others.Any(m => m.Role == GuildRole.Officer) ? others.Where(m => m.Role == GuildRole.Officer) : others;
        return candidates.OrderBy(m => m.JoinedAt).ThenBy(m => m.CharacterId).First();
    }
}
