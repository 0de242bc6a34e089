/*
 * Match settings; the [Min(1)] attributes keep the player and turn counts at one or more in the
 * inspector, and FixedTurns is the only end mode there is.
 */
using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>Match-scoring knobs.</summary>
    [CreateAssetMenu(menuName = "TorneRex/Tuning/Match", fileName = "MatchTuning")]
    public sealed class MatchTuning : ScriptableObject
    {
        public MatchEndMode endMode;
        [Min(1)] public int playerCount = 2;                 // configurable
        [Min(1), Tooltip("Used only when endMode == FixedTurns.")]
        public int fixedTurnsPerPlayer = 3;
    }

    /// <summary>How a match ends.</summary>
    public enum MatchEndMode
    {
        FixedTurns,
    }
}
