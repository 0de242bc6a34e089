using System;

namespace TorneRex.Sim
{
    /// <summary>
    /// JsonUtility maps public fields by exact name, so every field here must match the server's
    /// JSON key spelling.
    /// </summary>
    [Serializable] public class LoginResp { public string accountId; public string handle; }

    [Serializable] public class QuickResp
    {
        /// <summary>
        /// All four are plain strings, so role and status need string comparison against the
        /// server's values.
        /// </summary>
        public string matchId; public string role; public string status; public string opponent;
    }

    [Serializable] public class StateResp
    {
        public string status; public string mode; public string activePlayer;
        public string playerA; public string playerB;
        public string playerAName; public string playerBName; // display names (w / w/o discriminator)
        public string winner; public string endReason;
        public bool isYourTurn;
        /// <summary>
        /// lastCommittedTurn and turnIndex are ints, and a reply is compared against them to tell
        /// whether it is new.
        /// </summary>
        public int turnIndex, pile, scoreA, scoreB, lastCommittedTurn;
        public int pileSeed;
        public int pileCount;              // defs in the synchronized stack; must match pileDefIds count
        public int wagerAnte, turnSecondsRemaining;

        // TCG:
        public int maxCasual;                    // non-zero → casual match, client max = this; 0 → use GameData
        public string[] pileDefIds;              // synchronized pile defs (empty until committed)
        public int round, roundsTotal;           // multi-round match progress (always 1/1 in single-round)

        // Engine phase (set in engine-driven matches; empty string in legacy 2-shot mode).
        public string phase;                     // "" | commit | throw | settle | resolve
        public bool roundAuto;                   // round 2 auto-committed mirror of round 1
        public bool yourCommitted;               // your commit is locked for this round
        public bool oppCommitted;                // opponent's commit is locked
        public string[] yourRemainingDefs;       // def ids in your trickshot row (consumed on commit)
        /// <summary>
        /// The index must line up with yourRemainingDefs, so the two arrays must always be the same
        /// length.
        /// </summary>
        public int[] yourRemainingCounts;        // parallel counts per def
        public int yourMaxCommit;                // basis for the ≤3-owned-copies rule
    }

    [Serializable] public class WireCommitReq
    {
        public string accountId;
        /// <summary>
        /// Length is meant to equal count. Each entry locks one owned copy.
        /// </summary>
        public string[] items;                    // parallel to count: owned-instance ids to lock
        public int count;                         // shooter commit size 3..10
    }

    [Serializable] public class ThrowResp
    {
        public string status; public string nextPlayer; public string finalHash; public string recordingJson;
        /// <summary>
        /// Engine matches fill won and remaining. In legacy mode they stay 0, so 0 is not a real
        /// result there.
        /// </summary>
        public int won, remaining; public int turnIndex; // engine fields (empty/0 in legacy mode)
    }

    [Serializable] public class RecResp
    {
        public int turnIndex; public int seed; public string outcome; public string recordingJson;
    }

    [Serializable] public class WireThrowReq
    {
        public string accountId; public int turnIndex; public string clientNonce;
        public WireThrowInput input; public string slammerDefId;
    }

    [Serializable] public class MeResp
    {
        public string accountId; public string handle; public string displayName;
        public int discriminator; public bool needsUsername; public bool invisible;
        /// <summary>
        /// These mirror ProgressionResp's level and XP fields, so a profile fetch alone can render
        /// the bar.
        /// </summary>
        public int level; public long xp, xpToNext, totalXp;
    }

    [Serializable] public class UsernameResp
    {
        public string displayName; public int discriminator; public string handle;
        /// <summary>
        /// Username errors also come back as HTTP 200, so a non-empty error means the name was not
        /// set.
        /// </summary>
        public string error; public string message;
    }

    // WS routing — peek { type } to dispatch (JsonUtility ignores unknown fields).
    [Serializable] public class WsPeek { public string type; }
    [Serializable] public class ChatWire { public string type; public string from; public string fromId; public string text; }
    /// <summary>
    /// The initializer makes every outgoing chat frame carry type "chat", which the server routes
    /// by.
    /// </summary>
    [Serializable] public class ChatOut { public string matchId; public string text; public string type = "chat"; }
}
