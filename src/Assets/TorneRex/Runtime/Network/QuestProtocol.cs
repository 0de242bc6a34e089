using System;

namespace TorneRex.Sim
{
    // ---- Daily quests (types mirror server src/quests.ts) ----
    // Four fresh dailies, progress driven server-side from match events; claiming grants
    // xp_reward + coin_reward through the ladder. day is reported in the game-standard
    // Central clock — matches the server-reported window, not the client's local date.
    [Serializable] public class QuestData
    {
        public string id;
        public string defId;        // catalog key (e.g. "win_3_matches")
        public string title;
        public string description;
        public string eventType;    // catalog bucket: match_start | flip | slammer | level
        public int target;
        /// <summary>
        /// This is a long compared against an int target. The server clamps it, so progress never
        /// goes past target.
        /// </summary>
        public long progress;       // bumps server-side, clamped to target
        public bool completed;
        public bool claimed;
        public int xpReward;        // paid through the ladder on top of normal progress
        public int coinReward;
    }
    [Serializable] public class QuestsResp
    {
        /// <summary>
        /// Compare this string directly against other server days. Don't derive it from the device
        /// clock, or players near midnight see the wrong day.
        /// </summary>
        public string day;          // YYYY-MM-DD, Central-anchored
        public QuestData[] quests;
    }
    // 409 already_claimed | not_completed | not_found, 402 insufficient_coins
    [Serializable] public class QuestClaimResp
    {
        /// <summary>
        /// A failed claim still parses into this object, so check claimed or error before applying
        /// the rewards.
        /// </summary>
        public bool claimed;
        public int xpReward;
        public int coinReward;
        /// <summary>
        /// This is the level after the ladder paid xpReward. leveledUp says whether that payment
        /// crossed a threshold.
        /// </summary>
        public int level;
        public bool leveledUp;
        public string error;
        public string message;
    }
}
