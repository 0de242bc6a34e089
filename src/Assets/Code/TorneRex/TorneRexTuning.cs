/*
 * Three tuning assets holding only serialized fields with defaults and no logic. StackTuning
 * covers the start stack and the pre-play settle, ThrowTuning covers slam speed, angle, release
 * height and preview length, and SpinTuning covers spin gains and their cap. Min and Range
 * attributes limit inspector input only.
 */
using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>Start-stack layout + pre-play settle policy. All lengths sim-space units.</summary>
    [CreateAssetMenu(menuName = "TorneRex/Tuning/Stack", fileName = "StackTuning")]
    public sealed class StackTuning : ScriptableObject
    {
        /// <summary>
        /// At least one pog is enforced in the inspector.
        /// </summary>
        [Min(1)] public int count = 16;
        [Tooltip("Vertical gap between stacked pogs so there is zero initial interpenetration.")]
        public float gap = 0.008f;
        [Tooltip("Gaussian xz jitter radius for micro-unevenness (emergent behaviour).")]
        public float jitterRadius = 0.02f;
        [Tooltip("Max random tilt per pog in degrees (the emergent-behaviour knob).")]
        public float maxTiltDegrees = 1f;
        [Header("Pre-play settle")]
        public float settleSeconds = 0.5f;
        public float settleMaxSeconds = 1f;
        public float settleDamping = 0.3f;
        public float settleDepenetrationVelocity = 1f;
    }

    /// <summary>
    /// Throw + physics-preview tuning in sim-space units.
    /// </summary>
    [CreateAssetMenu(menuName = "TorneRex/Tuning/Throw", fileName = "ThrowTuning")]
    public sealed class ThrowTuning : ScriptableObject
    {
        [Header("Slam speed (power maps between these)")]
        [Tooltip("Downward throw speed at min power (soft slam).")]
        public float slamSpeedMin = 12f;
        [Tooltip("Downward throw speed at full power (hard slam) — high enough that the path stays near-straight.")]
        public float slamSpeedMax = 22f;
        [Tooltip("Slam angle in degrees FROM VERTICAL (0 = straight down). Small = near-vertical slam.")]
        [Range(0f, 45f)] public float launchAngleDeg = 12f;

        [Header("Launch geometry (sim units)")]
        [Tooltip("How far above the aim point the slammer is released.")]
        public float launchHeight = 5f;

        [Header("Preview")]
        [Min(8)] public int previewSteps = 60;
    }

    /// <summary>Spin transfer tuning. Sim-space.</summary>
    [CreateAssetMenu(menuName = "TorneRex/Tuning/Spin", fileName = "SpinTuning")]
    public sealed class SpinTuning : ScriptableObject
    {
        [Tooltip("Flat-curl (vertical-axis) spin gain.")]
        public float kCurl = 35f;
        [Tooltip("Back/side (horizontal-axis) spin gain from click-offset magnitude.")]
        public float kSpin = 30f;
        [Tooltip("How strongly slammer spin transfers into pogs on contact.")]
        public float kTransfer = 0.5f;
        [Tooltip("Clamp on the tangential speed spin can add to a pog (sim units/s).")]
        public float maxAddedTangentialSpeed = 6f;
    }
}
