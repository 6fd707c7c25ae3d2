/*
 * Builds every setting in one constructor. The two General keys are bound straight to the
 * ConfigFile, and every Board and Reward key goes through SyncedConfig.Bind. Plugin.Awake creates
 * this after the SyncedConfig exists, so the synced fields can be bound. Until then every field is
 * null. Other code reads the current values through .Value, for example Kills checks BoardEnabled
 * before it reports a death.
 */
namespace PeldeBex.BountyBoard;

using BepInEx.Configuration;
using PeldeBex.Core;

// Every key in the BepInEx config file.
//
// Sections that decide the bounties are synced, so the connected clients never disagree about what the board
// says. General is not: Enabled needs a restart, and DebugLogging is what one machine's log says.
internal sealed class ModConfig
{
    public ConfigEntry<bool> Enabled;
    public ConfigEntry<bool> DebugLogging;

    /// <summary>
    /// Kills reads this before anything else and reports no deaths while it is false.
    /// </summary>
    public SyncedEntry<bool> BoardEnabled;
    // How many bounties are active at once (1..5).
    public SyncedEntry<int> ActiveBounties;
    // Whether unfinished bounties are replaced when the in-game day changes.
    public SyncedEntry<bool> RotateDaily;
    /// <summary>
    /// The text uses the name:count:coins form that PoolParser.Parse reads, where commas separate
    /// entries and a count may be a range.
    /// </summary>
    public SyncedEntry<string> KillPool;
    public SyncedEntry<string> DeliverPool;
    public SyncedEntry<RewardShare> Share;
    public SyncedEntry<int> MaxCoinsPerBounty;

    /// <summary>
    /// Boar:3-6:40 means a count from 3 to 6 boars, and the 40 coins are what a count of 6 pays.
    /// Troll:1:120 is a fixed count of 1.
    /// </summary>
    public const string DefaultKillPool =
        "Boar:3-6:40,Neck:3-8:30,Greyling:4-10:25,Greydwarf:4-10:50,Greydwarf_Shaman:2-4:50,"
        + "Skeleton:3-6:60,Draugr:3-6:80,Leech:3-6:60,Blob:3-6:60,Troll:1:120,Wolf:2-4:100";

    public const string DefaultDeliverPool =
        "Wood:30-60:30,Stone:30-60:30,Flint:15-30:30,Resin:20-40:40,LeatherScraps:10-20:40,DeerHide:5-10:50,"
        + "Coal:20-40:40,CopperOre:10-20:40,Copper:10-20:60,Tin:10-20:60,Bronze:5-10:80,Iron:5-10:120,Honey:5-10:60";

    public ModConfig(ConfigFile file, SyncedConfig synced)
    {
        // Plugin.Start reads this before it applies any patch group. When it is false, Start
        // returns at once and Active stays false.
        Enabled = file.Bind("General", "Enabled", true,
            "Master switch. When false the mod applies no patches and registers no RPCs. Needs a restart. "
            + "A server with the mod on refuses clients that have it off.");
        DebugLogging = file.Bind("General", "DebugLogging", false,
            "Write detailed lines to the BepInEx log.");

        // The section and key repeat the General ones, and that is allowed because BepInEx keys
        // are unique per section.
        BoardEnabled = synced.Bind("Board", "Enabled", true,
            "Bounty boards on or off for everyone. A sign whose text is [bounty] shows the bounties while this is on.");
        ActiveBounties = synced.Bind("Board", "ActiveBounties", 3,
            "How many bounties are active at once (1 to 5).");
        RotateDaily = synced.Bind("Board", "RotateDaily", true,
            "Replace every unfinished bounty with a new one when the in-game day changes. Progress on a replaced "
            + "bounty is lost.");
        KillPool = synced.Bind("Board", "KillPool", DefaultKillPool,
            "Kill bounties the board may post: creature prefab name:count:coins, separated by commas. Count is 5 "
            + "or a range like 3-8. Coins is what the largest count pays; a smaller count pays in proportion. A name "
            + "that is not a creature in this game is skipped with a warning.");
        DeliverPool = synced.Bind("Board", "DeliverPool", DefaultDeliverPool,
            "Bring bounties the board may post: item prefab name:count:coins, separated by commas. Count is 5 or a "
            + "range like 10-20. Coins is what the largest count pays; a smaller count pays in proportion. A name "
            + "that is not an item in this game is skipped with a warning.");
        // In PayoutMath.Plan, Contributors pays everyone connected when the completion lists no
        // contributors, because the filter only applies to a non-empty list.
        Share = synced.Bind("Reward", "Share", RewardShare.Everyone,
            "Who a finished bounty pays. Everyone: every player connected at that moment. "
            + "Contributors: only the connected players who helped with that bounty.");
        // PayoutMath.Cap passes the maximum it is given through BountyRules.ClampMaxCoins before
        // it caps a bounty's coins. It never returns less than 0.
        MaxCoinsPerBounty = synced.Bind("Reward", "MaxCoinsPerBounty", 500,
            "The most coins one bounty may pay in all, split between the players. 1 to 10000.");
    }
}
