using System;

namespace TorneRex.Sim
{
    // ---- Ladder progression: XP/level + tiered explicit rewards (types mirror server src/progression.ts) ----
    // Unified tier list: single source driving the progress bar markers, ladder rows, and
    // claim panel. type ∈ coins | pack | card | card_pack | slammer | slammer_pack;
    // value = packId (card_pack) or slammerDefId (slammer); amount = coins or card count.
    [Serializable] public class TierData
    {
        public int level;
        public string type;
        public string value;   // only for card_pack / slammer types; "" otherwise
        /// <summary>
        /// Read amount only together with type, because the same number means coins for one type
        /// and a card count for another.
        /// </summary>
        public int amount;     // coins for coins; card count for card (1-3), card_pack, and slammer types; 0 for pack
        public string label;   // precomputed display: "50 Coins" | "Starter Pack" | "1 Card" | "Rookie Brawl Pack" | "Vault Slammer"
        /// <summary>
        /// A tier can be claimed only when unlocked is true and claimed is false.
        /// </summary>
        public bool unlocked;
        public bool claimed;
    }
    [Serializable] public class ProgressionResp
    {
        public int level;
        /// <summary>
        /// xp, xpToNext and totalXp are longs, so they don't overflow on long-running accounts.
        /// </summary>
        public long xp;
        public long xpToNext;
        public long totalXp;
        public TierData[] tiers;
    }
    [Serializable] public class TierClaimResp
    {
        /// <summary>
        /// When claimed is false, error holds the reason and the reward fields are empty.
        /// </summary>
        public bool claimed;
        public int level;
        public string type;    // "" when error
        public string label;   // display-ready summary of what the tier granted (e.g. "+75 Coins")
        public long coins;     // coins granted (coins type only)
        public string[] pulls; // instance ids (card_pack only)
        /// <summary>
        /// This is a flag, not a list: slammer rewards give no instance ids here.
        /// </summary>
        public bool slammers;  // true for all slammer-type rewards
        public string error;   // not_unlocked | already_claimed | not_found
        public string message;
    }
}
