using TorneRex.Core;
using TorneRex.Data;
using UnityEngine;

namespace TorneRex.Gameplay
{
    /// <summary>Pure throw math shared by the authoritative sim and the TrajectoryPreview so the arc drawn is the arc
    /// that happens. Stateless: no UnityEngine.Physics. Owns ComputeSlam, ResolveLaunchVelocity, LaunchRotation,
    /// ComputeSpin and StepTrajectory (the preview's pure sample stepper).</summary>
    public static class ThrowMath
    {
        /// <summary>Slam launch from the aim point: the launch point sits launchHeight (at least 0.5) above the aim,
        /// pushed back along the flattened back vector by tan(angle from vertical, clamped to [0, 60]°). The velocity
        /// points straight at the aim, with its speed lerped between the tuning's min and max by power.</summary>
        public static void ComputeSlam(Vector3 aim, float angleFromVerticalDeg, float power, ThrowTuning t,
                                       Vector3 backDir, out Vector3 launchPoint, out Vector3 velocity)
        {
            // The 0.5 floor keeps the launch point above the aim, so toward below always has
            // non-zero length.
            float height = Mathf.Max(0.5f, t.launchHeight);
            // Example: height 2 at 30° pushes the start back 2·tan 30° ≈ 1.15 along backDir; from
            // there the line to the aim is exactly 30° off vertical.
            float angle = Mathf.Clamp(angleFromVerticalDeg, 0f, 60f) * Mathf.Deg2Rad;

            backDir.y = 0f;
            // A back vector pointing straight up or down has no horizontal part; fall back to
            // world back instead of normalizing zero.
            backDir = backDir.sqrMagnitude > 1e-6f ? backDir.normalized : Vector3.back;

            Vector3 start = aim + Vector3.up * height + backDir * (height * Mathf.Tan(angle));
            launchPoint = start;

            Vector3 toward = aim - start;
            toward = toward.sqrMagnitude > 1e-6f ? toward.normalized : Vector3.down;
            float speed = Mathf.Lerp(t.slamSpeedMin, t.slamSpeedMax, Mathf.Clamp01(power));
            velocity = toward * speed;
        }

        /// <summary>The launch velocity resolved from a frozen spec, in world space: down tilted toward the flattened
        /// aim direction by the launch angle (clamped to [0, 60]°), with speed lerped between the tuning's min and max
        /// by power.</summary>
        public static Vector3 ResolveLaunchVelocity(in TorneRex.Core.ThrowSpec spec, ThrowTuning t)
        {
            // Matches ComputeSlam's direction for the same angle, since its start offset is
            // height·tan(angle). Example: 30° gives 0.866 down and 0.5 along aimDir before scaling
            // by speed.
            float angleRad = Mathf.Clamp(spec.launchAngleDeg, 0f, 60f) * Mathf.Deg2Rad;
            var dirXz = new Vector3(spec.aimDir.x, 0f, spec.aimDir.z);
            dirXz = dirXz.sqrMagnitude > 1e-6f ? dirXz.normalized : Vector3.forward;
            // down + toward·sin(angle): 0° = pure vertical.
            return (Vector3.down * Mathf.Cos(angleRad) + dirXz * Mathf.Sin(angleRad)).normalized
                   * Mathf.Lerp(t.slamSpeedMin, t.slamSpeedMax, Mathf.Clamp01(spec.power));
        }

        /// <summary>Rotation to apply to the launch body: identity without a tilt, otherwise the slammer tilt
        /// (clamped to [0, 89]°) about the horizontal axis up × aimDir.</summary>
        public static Quaternion LaunchRotation(in TorneRex.Core.ThrowSpec spec)
        {
            // Tilts at or under 0.01° count as none.
            if (spec.slammerTiltDeg <= 0.01f) return Quaternion.identity;
            var dirXz = new Vector3(spec.aimDir.x, 0f, spec.aimDir.z);
            dirXz = dirXz.sqrMagnitude > 1e-6f ? dirXz.normalized : Vector3.forward;

            // up × aimDir is horizontal and perpendicular to the aim, so a positive tilt leans the
            // body's up toward aimDir; the 89° cap stops short of fully on edge.
            Vector3 axis = Vector3.Cross(Vector3.up, dirXz);
            return Quaternion.AngleAxis(Mathf.Clamp(spec.slammerTiltDeg, 0f, 89f), axis);
        }

        /// <summary>The launch SPIN the Slammer consumes (world space): curl about world up, plus the click offset's
        /// vertical component as spin about the launch's horizontal right axis and its horizontal component as a
        /// half-strength yaw.</summary>
        public static Vector3 ComputeSpin(in TorneRex.Core.ThrowSpec spec, Vector3 vel, SpinTuning st, SlammerDefinition slammer)
        {
            float curlAuthority = slammer.curlAuthority;
            float backSideAuthority = slammer.backSideAuthority;
            // A near-zero velocity falls back to straight down; a vertical launch has no
            // horizontal heading, so launchRight falls back to world right.
            Vector3 n = vel.sqrMagnitude > 1e-4f ? vel.normalized : Vector3.down;
            var flat = new Vector3(n.x, 0f, n.z);
            Vector3 launchRight = flat.sqrMagnitude > 1e-4f ? Vector3.Cross(Vector3.up, flat.normalized).normalized : Vector3.right;

            Vector3 curl = Vector3.up * (spec.curlInput * st.kCurl * curlAuthority);
            Vector3 horizSpin = launchRight * (spec.clickOffset.y * st.kSpin * backSideAuthority);
            // Both click axes use backSideAuthority; the horizontal one adds yaw at half the scale
            // of the vertical one's spin.
            Vector3 hDrift = Vector3.up * (spec.clickOffset.x * st.kSpin * backSideAuthority * 0.5f);
            return curl + horizSpin + hDrift;
        }

        /// <summary>PURE preview-trajectory step. Integrates (gravity + damping) from <paramref name="start"/> with
        /// velocity <paramref name="v0"/> by fixed <paramref name="dt"/>, writing world positions into
        /// <paramref name="buffer"/>; stops once Y falls to <paramref name="stopY"/> (written as a final sample on the
        /// settle plane) or after <paramref name="steps"/>. Returns the point count. No UnityEngine.Physics — damping
        /// is discretized as v *= max(0, 1-damping·dt).</summary>
        public static int StepTrajectory(Vector3 start, Vector3 v0, float gravityY, float linearDamping,
                                         float dt, int steps, float stopY, Vector3[] buffer)
        {
            Vector3 p = start;
            Vector3 v = v0;
            int n = 0;
            // Writes at most min(steps + 1, buffer.Length) points: one per step plus the settle
            // point.
            for (int s = 0; s < steps && n < buffer.Length; s++)
            {
                buffer[n++] = p; // sample the state entering this step (so the first point is the launch point)
                // Gravity, then damping, then position, so the updated velocity moves the point
                // within the same step.
                v += Vector3.up * (gravityY * dt);
                // Example: damping 0.05 with dt 0.02 scales velocity by 0.999 per step; the max(0,
                // …) keeps a large damping·dt from reversing it.
                v *= Mathf.Max(0f, 1f - linearDamping * dt);
                p += v * dt;
                if (p.y <= stopY)
                {
                    // Clamped to stopY so the last point lies on the settle plane even when the
                    // step overshot it; dropped if the buffer is already full.
                    if (n < buffer.Length) buffer[n++] = new Vector3(p.x, stopY, p.z); // settle plane, then stop
                    break;
                }
            }
            return n;
        }
    }
}
