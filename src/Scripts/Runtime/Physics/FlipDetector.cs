/*
 * Decides whether one contact makes a pog flip. A score from torque, imparted energy and
 * off-centre lever is compared with a threshold scaled up by stability, centre-of-mass offset and
 * covering pogs. The result carries the score, the threshold, a horizontal flip axis and, only
 * when committing, an angular speed.
 */
using UnityEngine;
using TorneRex.Data;

namespace TorneRex.Gameplay
{
    /// <summary>flipScore = torqueWeight·|offset×impulse| + energyWeight·(½|J|²/m) + leverWeight·(r/R),
    /// compared against a threshold raised by stability, centre-of-mass and covering pogs.</summary>
    public static class FlipDetector
    {
        public static FlipDecision Evaluate(in FlipInput f, FlipTuning t)
        {
            var offset = f.contactPoint - f.worldCenterOfMass;
            var horizontal = new Vector3(offset.x, 0f, offset.z);
            // Horizontal lever as a fraction of the radius: a hit at the rim gives 1. A near-zero
            // radius gives 0 instead of dividing.
            float Rnorm = f.radius > 0.0001f ? horizontal.magnitude / f.radius : 0f;
            var leverXImpulse = Vector3.Cross(offset, f.impulse);
            // ½|J|²/m is the kinetic energy the impulse adds, since Δv = J/m. Example: |J| = 2 and
            // m = 0.5 give 4.
            float eke = f.mass > 0.0001f ? 0.5f * f.impulse.sqrMagnitude / f.mass : 0f;
            float flipScore = t.torqueWeight * leverXImpulse.magnitude + t.energyWeight * eke + t.leverWeight * Rnorm;
            // Example: stability 1, comNorm 0.5 gives ×0.85, and 2 covers at factor 0.25 give
            // ×1.5, so the threshold is flipThreshold·1.275. Stability is floored at 0.01.
            float raised = Mathf.Max(0.01f, f.baseStability)
                         * Mathf.Lerp(1f, 0.7f, Mathf.Clamp01(f.comNorm))
                         * (1f + t.supportFactorPerCover * Mathf.Max(0, f.coveringPogs));
            float threshold = t.flipThreshold * raised;

            // Flip axis ⟂ horizontal lever arm (falls back to the impulse direction, then forward).
            var horizOffset = horizontal.sqrMagnitude > 1e-6f ? horizontal : new Vector3(f.impulse.x, 0f, f.impulse.z);
            if (horizOffset.sqrMagnitude < 1e-6f) horizOffset = Vector3.forward;
            horizOffset.Normalize();
            // up × horizontal lever gives a horizontal axis perpendicular to the lever, so the pog
            // tips about an axis across the hit direction.
            var flipAxis = Vector3.Cross(Vector3.up, horizOffset).normalized;

            bool commit = flipScore > threshold;
            // Speed grows linearly with the excess over the threshold. The Min caps it at
            // maxFlipOmega even when baseFlipOmega is larger.
            float omega = commit ? Mathf.Min(t.baseFlipOmega + t.flipGain * (flipScore - threshold), t.maxFlipOmega) : 0f;
            return new FlipDecision { commit = commit, flipScore = flipScore, threshold = threshold, flipAxis = flipAxis, omegaFlip = omega };
        }
    }

    /// <summary>One step's accumulated contact on a pog, as <see cref="FlipDetector"/> reads it.</summary>
    public struct FlipInput
    {
        public Vector3 impulse;
        public Vector3 contactPoint;
        public Vector3 worldCenterOfMass;
        public Vector3 up;
        public float mass;
        public float radius;
        public float baseStability;
        public float comNorm;
        public int coveringPogs;
    }

    /// <summary>The outcome of one flip evaluation.</summary>
    public struct FlipDecision
    {
        public bool commit;
        public float flipScore;
        public float threshold;
        public Vector3 flipAxis;
        public float omegaFlip;
    }
}
