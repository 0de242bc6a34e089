using System.Collections.Generic;
using UnityEngine;

namespace TorneRex.Sim
{
    /// <summary>
    /// Derives the slam event sequence from a recorded physics tape. Conservative heuristics over the
    /// tape — the derivation only shapes PRESENTATION, so it cannot affect any simulated result.
    ///  • Launch: t=0 on the slammer.
    ///  • Impact: the sharpest slammer speed drop in the first 70% of the tape.
    ///  • Flip: a pog's up-axis changing sign.
    ///  • Settle: the last frame of the tape.
    /// </summary>
    public static class SlamEventDeriver
    {
        // Slammer speed (m/s) that maps to full impact intensity.
        private const float RefImpactSpeed = 14f;
        // Angular speed (deg/s) that maps to full flip intensity.
        private const float RefAngularSpeed = 520f;
        /// <summary>
        /// This is in seconds. At 30 Hz a second flip on the same body needs at least 3 frames.
        /// </summary>
        private const float MinFlipGap = 0.09f;
        /// <summary>
        /// The cap is shared across all bodies, so once it is reached, later bodies get no flips.
        /// </summary>
        private const int MaxFlips = 48;

        public static List<SlamEvent> Derive(SlamRecording rec)
        {
            var events = new List<SlamEvent>(16);
            // Speed needs two frames, so shorter tapes give no events at all.
            if (rec == null || rec.frameCount < 2 || rec.bodies == null || rec.bodies.Count == 0) return events;
            // An hz of 0 or less is treated as 1.
            float dt = 1f / Mathf.Max(1, rec.hz);
            int last = rec.frameCount;

            // Slammer = the body flagged isSlammer; fall back to body 0.
            int slammerIdx = -1;
            for (int i = 0; i < rec.bodies.Count; i++)
            {
                if (rec.bodies[i].isSlammer) { slammerIdx = i; break; }
            }
            if (slammerIdx < 0) slammerIdx = 0;
            var slam = rec.bodies[slammerIdx];

            // Launch.
            events.Add(new SlamEvent
            {
                kind = SlamEventKind.Launch, time = 0f, intensity = 1f, body = slammerIdx, pos = SafePos(slam, 0)
            });

            // Impact: sharpest slammer speed drop in the first 70% of the pass.
            int impactF = -1;
            float bestDrop = 0f;
            float speedAt = 0f;
            // For example, 100 frames scan frames 2 to 69. Scanning starts at 2 so the previous
            // frame also has a speed.
            int scan = Mathf.Max(2, Mathf.RoundToInt(last * 0.7f));
            for (int f = 2; f < scan && f < last; f++)
            {
                float prev = Speed(slam, f - 1, dt);
                float cur = Speed(slam, f, dt);
                float drop = prev - cur;
                if (drop > bestDrop) { bestDrop = drop; impactF = f; speedAt = prev; }
            }
            // A drop of 1.5 m/s or less produces no Impact. Intensity uses the speed before the
            // drop, so 7 m/s gives 0.5.
            if (impactF >= 0 && bestDrop > 1.5f)
            {
                events.Add(new SlamEvent
                {
                    kind = SlamEventKind.Impact, time = impactF * dt,
                    intensity = Mathf.Clamp01(speedAt / RefImpactSpeed),
                    pos = SafePos(slam, impactF), body = slammerIdx
                });
            }

            // Flips: only non-slammer bodies with a full rotation track.
            int flips = 0;
            for (int b = 0; b < rec.bodies.Count && flips < MaxFlips; b++)
            {
                if (b == slammerIdx) continue;
                var body = rec.bodies[b];
                // Bodies with fewer rotations than frames are skipped, so UpDot never reads past
                // the end.
                if (body.rot == null || body.rot.Count < last) continue;
                float lastFlipT = -10f;
                float prevUp = UpDot(body, 0);
                for (int f = 1; f < last && flips < MaxFlips; f++)
                {
                    float up = UpDot(body, f);
                    // Both a sign change and a difference over 0.15 are required, so jitter near 0
                    // is ignored. Mathf.Sign(0) is 1.
                    if (Mathf.Sign(up) != Mathf.Sign(prevUp) && Mathf.Abs(up - prevUp) > 0.15f)
                    {
                        float t = f * dt;
                        if (t - lastFlipT >= MinFlipGap)
                        {
                            // This is degrees per second over one frame. For example, 26° in one
                            // 30 Hz frame is 780 deg/s, which clamps to intensity 1.
                            float ang = Quaternion.Angle(body.rot[f - 1], body.rot[f]) / dt;
                            events.Add(new SlamEvent
                            {
                                kind = SlamEventKind.Flip, time = t,
                                intensity = Mathf.Clamp01(ang / RefAngularSpeed),
                                pos = SafePos(body, f), body = b
                            });
                            lastFlipT = t;
                            flips++;
                        }
                    }
                    prevUp = up;
                }
            }

            // Settle.
            events.Add(new SlamEvent
            {
                kind = SlamEventKind.Settle, time = (last - 1) * dt, intensity = 1f,
                body = slammerIdx, pos = SafePos(slam, last - 1)
            });

            // List.Sort is unstable, so events with equal times may come out in either order.
            events.Sort((a, b) => a.time.CompareTo(b.time));
            return events;
        }

        private static float Speed(BodyTrack t, int f, float dt)
        {
            // A frame of 0 or less, or past the end, reports speed 0.
            if (t.pos == null || f <= 0 || f >= t.pos.Count) return 0f;
            return (t.pos[f] - t.pos[f - 1]).magnitude / dt;
        }

        private static float UpDot(BodyTrack t, int f)
        {
            if (t.rot == null || f >= t.rot.Count) return 0f;
            // This is the world y of the body's up axis: 1 when upright and -1 when upside down.
            return (t.rot[f] * Vector3.up).y;
        }

        private static Vector3 SafePos(BodyTrack t, int f)
        {
            if (t.pos == null || t.pos.Count == 0) return Vector3.zero;
            // An out-of-range frame is clamped to the nearest recorded position.
            return t.pos[Mathf.Clamp(f, 0, t.pos.Count - 1)];
        }
    }

    [System.Serializable] public sealed class BodyTrack
    {
        public bool isSlammer;
        public string defId;
        public float radius, thickness;
        public Color frontColor, backColor;
        public List<Vector3> pos = new List<Vector3>();
        public List<Quaternion> rot = new List<Quaternion>();
    }

    [System.Serializable] public sealed class SlamRecording
    {
        public int frameCount;
        /// <summary>
        /// A recording that omits hz is read at 30 frames per second.
        /// </summary>
        public int hz = 30;
        public List<BodyTrack> bodies = new List<BodyTrack>();
    }

    public enum SlamEventKind { Launch, Impact, Flip, Settle }

    /// <summary>One presentation cue: what happened, when (s from launch), how hard (0..1), to which body and
    /// where (relative to the arena center).</summary>
    public struct SlamEvent
    {
        public SlamEventKind kind;
        public float time;
        public float intensity;
        public int body;
        public Vector3 pos;
    }
}
