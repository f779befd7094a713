/*
 * Groups compile-time constants: gold-reason tags, drop-state tags and two durability numbers.
 * Being const, their values are copied into any calling assembly when it compiles, so changing one
 * here means rebuilding those callers too.
 */
namespace Quavenia.Domain;

/// <summary>
/// Every tag is a distinct lowercase snake_case string, and a new tag needs its own value so that
/// reasons stay distinguishable.
/// </summary>
public static class GoldReasons
{
    public const string StarterGrant = "starter_grant";
    public const string QuestReward = "quest_reward";
    public const string LootGold = "loot_gold";
    public const string RepairFee = "repair_fee";
    public const string ListingFee = "listing_fee";
    public const string ProjectCost = "project_cost";
    public const string Trade = "trade";
    public const string TreasuryDeposit = "treasury_deposit";
    public const string TreasuryWithdraw = "treasury_withdraw";
    public const string ProjectContribution = "project_contribution";
    public const string ProjectRefund = "project_refund";
    public const string MobGold = "mob_gold";
    public const string ChestGold = "chest_gold";
    public const string BossGold = "boss_gold";
    public const string ForgeFee = "forge_fee";
    public const string ShopPurchase = "shop_purchase";
}

public static class DropStates
{
    public const string Ground = "ground";
    public const string PickedUp = "picked_up";
    public const string Expired = "expired";
    public const string Wiped = "wiped";
}

public static class ItemDurability
{
    public const int Gear = 100;
    /// <summary>
    /// Relic durability is twice Gear's: 200 against 100.
    /// </summary>
    public const int Relic = 200;
}
