/*
 * Collects references to the slammer, the pog pool, the shared back texture and each tuning asset
 * in one ScriptableObject, and a static loader fetches it from Resources under the name
 * "GameConfig", handing back the same reference on every later call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>Central tuning container. Cross-ref only; the mutators live on the pog/slammer
    /// definitions.</summary>
    [CreateAssetMenu(menuName = "TorneRex/Game Config", fileName = "GameConfig")]
    public sealed class GameConfig : ScriptableObject
    {
        [Header("Definitions")]
        public SlammerDefinition slammer;
        public List<PogDefinition> pogPool = new List<PogDefinition>();

        [Header("Shared art")]
        [Tooltip("Back (face-down) texture shared by every pog. Square PNG. Null = flat faceDownColor.")]
        public Texture2D backTexture;

        [Header("Tuning")]
        public ThrowTuning throwTuning;
        public SpinTuning spinTuning;
        public FlipTuning flipTuning;
        public RestTuning restTuning;
        public StackTuning stackTuning;
        public MatchTuning matchTuning;
    }

    /// <summary>Cached Resources access: loads the config once and logs a warning when it is missing.</summary>
    public static class GameConfigLoader
    {
        /// <summary>
        /// Stays null while the asset is missing, so each later Load tries Resources again and logs
        /// the warning again until the asset is found.
        /// </summary>
        static GameConfig _cached;
        public static GameConfig Load()
        {
            if (_cached != null) return _cached;
            _cached = Resources.Load<GameConfig>("GameConfig");
            if (_cached == null)
                Debug.LogWarning("[TorneRex] GameConfig not found in Resources (expected Assets/TorneRex/Resources/GameConfig.asset).");
            return _cached;
        }
    }
}
