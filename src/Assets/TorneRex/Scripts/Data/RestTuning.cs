using UnityEngine;
using TorneRex.Core;

namespace TorneRex.Data
{
    /// <summary>Rest-detection thresholds. Values are INITIAL; tune in Play Mode. Rest commits as a pair of hard
    /// yes/no facts (linear + angular speed below epsilon for holdSteps consecutive ticks), never an acceleration
    /// or turn heuristic.</summary>
    [CreateAssetMenu(menuName = "TorneRex/Tuning/Rest", fileName = "RestTuning")]
    public sealed class RestTuning : ScriptableObject
    {
        /// <summary>
        /// Squared in ToThresholds: 0.04 becomes 0.0016 and 0.25 becomes 0.0625, so they are
        /// compared with squared speeds, never raw ones.
        /// </summary>
        public float linearEpsilon = 0.04f;       // m/s
        public float angularEpsilon = 0.25f;      // rad/s
        /// <summary>
        /// One tick above either epsilon restarts this count.
        /// </summary>
        [Min(1)] public int holdSteps = 12;       // consecutive ticks under both epsilons
        public float displacementEpsilon = 0.003f; // m
        public float timeoutSeconds = 4f;

        /// <summary>Builds the sim's struct form (epsilons stored squared, compared against the sim's squared linear
        /// speed / squared angular speed).</summary>
        public RestThresholds ToThresholds() => new RestThresholds
        {
            linearSqrEpsilon = linearEpsilon * linearEpsilon,
            angularSqrEpsilon = angularEpsilon * angularEpsilon,
            holdSteps = holdSteps,
            displacementEpsilon = displacementEpsilon,
            timeoutSeconds = timeoutSeconds,
        };
    }
}
