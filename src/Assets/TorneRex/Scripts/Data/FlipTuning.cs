using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>Shared flip math (the "curated dials" principle). Values are INITIAL; tune in Play
    /// Mode, then bake into the authored composition. Numbers with no home in the tuning assets yet are grouped as
    /// NAMED FIELDS below.</summary>
    [CreateAssetMenu(menuName = "TorneRex/Tuning/Flip", fileName = "FlipTuning")]
    public sealed class FlipTuning : ScriptableObject
    {
        [Header("Score weights: torque + energy + rim-lever")]
        public float torqueWeight = 1f;
        public float energyWeight = 0.4f;        // elastic-energy estimate: t*(1-|up|) (a bent pog stores energy)
        public float leverWeight = 0.6f;         // rim-lever ratio: how close the application point is to rim
        [Header("Threshold")]
        public float flipThreshold = 0.15f;      // INITIAL constant; effective = this*(1+supportCount*factor)*stability
        [Tooltip("Each covering pog above raises this pog's effective threshold (pile peels top-down).")]
        public float supportFactorPerCover = 0.25f;

        [Header("Assisted flip (blend, not script)")]
        public float baseFlipOmega = 14f;        // mininmum angular speed a flip is given (rad/s)
        public float flipGain = 8f;              // scales the excess score above the threshold
        [Tooltip("Hard cap on assisted flip angular speed (rad/s) so pogs flip cleanly, not violently.")]
        public float maxFlipOmega = 16f;
        /// <summary>
        /// [Range] only limits the Inspector slider; an asset or code can still hold a value
        /// outside 0..1.
        /// </summary>
        [Range(0f, 1f)] public float assist = 0.7f;     // how much the flip overrides the physics torque
        [Tooltip("Upward pop impulse (x mass) so a flipping pog clears its neighbours / the slammer.")]
        public float popImpulseScale = 1.5f;
        [Tooltip("Sideways eject impulse (x mass) away from the hit, so a pinned/lone pog escapes and tumbles freely.")]
        public float flipEjectScale = 2.5f;

        [Header("Smarter pop: trapped-air proxy (scales pop+eject by how flush/sandwiched the pog was)")]
        [Tooltip("Pop multiplier when the pog is fully ON-EDGE (no trapped air); 1 = flat (max trapped air). Lower = flatter pogs erupt more than edge-on ones.")]
        [Range(0f, 1f)] public float edgePopFloor = 0.5f;
        [Tooltip("Extra pop per covering pog above (a sandwiched flush pog traps more air → bigger separation). Capped internally.")]
        public float coverPopBoost = 0.35f;

        [Header("Guided flip (visible rotation to face-down)")]
        [Tooltip("Angular speed (rad/s) used to steer a committed pog's face toward world-down (the pile starts face-up).")]
        public float flipTurnSpeed = 12f;
        [Tooltip("Release the steer once the face is within this many degrees of down, so it settles face-down.")]
        public float flipLockAngleDeg = 18f;
        [Tooltip("Safety cap (s) on how long a guided flip steers before giving up.")]
        public float flipMaxDuration = 1.2f;
        [Tooltip("Seconds before a pog can be re-kicked by another impact.")]
        public float reKickCooldown = 0.2f;

        [Header("Orientation readout")]
        [Tooltip("dot(up, worldUp) beyond +/- this classifies face-up/down; inside is edge.")]
        [Range(0f, 1f)] public float upDotDeadzone = 0.34f;
    }
}
