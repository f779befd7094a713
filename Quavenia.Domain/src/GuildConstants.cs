/*
 * Guild role numbers from 1, the storage and project caps, and the project and trade status
 * strings.
 */
namespace Quavenia.Domain;

public enum GuildRole : byte { Leader = 1, Officer = 2, Member = 3 }

public static class GuildStorageLimits
{
    public const int MaximumDepositQuantity = 1000000;
    public const int MaximumStorageStacks = 100;
    public const int MaximumOpenProjects = 5;
    public const int MaximumProjectLines = 8;
    public const int MaximumLineQuantity = 9999;
    /// <summary>
    /// A long is needed: 10^12 exceeds int's ceiling of about 2.1 × 10^9.
    /// </summary>
    public const long MaximumGold = 1000000000000L;
}

public static class ProjectStatus
{
    public const string Open = "open";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
}

/// <summary>
/// These three strings are identical to ProjectStatus's, so a value alone does not show which kind
/// it came from.
/// </summary>
public static class TradeStatus
{
    public const string Open = "open";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
}
