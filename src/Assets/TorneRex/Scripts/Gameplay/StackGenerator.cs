using System;
using System.Collections.Generic;
using TorneRex.Data;
using TorneRex.Physics;
using UnityEngine;

namespace TorneRex.Gameplay
{
    /// <summary>Composition-driven pile generator, used by both local/debug and network (host) paths.</summary>
    public sealed class StackGenerator : MonoBehaviour
    {
        /// <summary>Legacy/demo path: fills <paramref name="count"/> pogs weighted randomly from the config pool.</summary>
        public static List<Pog> Generate(GameConfig cfg, IPhysicsWorld world, int seed, Transform parent,
                                         Vector3 center, Material frontMat, Material backMat, int count)
        {
            var result = new List<Pog>();
            // An empty pool yields an empty list rather than an error.
            if (cfg == null || cfg.pogPool == null || cfg.pogPool.Count == 0) return result;

            StackTuning t = cfg.stackTuning;
            var rng = new System.Random(seed);
            Quaternion upright = Quaternion.identity;
            // y is the running stack height; center.y is the bottom face of the first pog.
            float y = center.y;

            for (int i = 0; i < count; i++)
            {
                // The weighted pick draws from rng before the disc, so for the same seed this path
                // places pogs differently from the composition path.
                PogDefinition def = PickWeighted(cfg.pogPool, rng);
                float half = def.thickness * 0.5f;
                // Half a thickness is added before placing and the other half plus gap after.
                // Example: thickness 0.06, gap 0 puts centers at +0.03, +0.09, +0.15.
                y += half;

                Vector2 disc = GaussianDisc(rng, t.jitterRadius);
                var pos = new Vector3(center.x + disc.x, y, center.z + disc.y);

                // Random yaw + small random lean about the horizontal (NOT flipped upside down).
                float yaw = (float)(rng.NextDouble() * 360.0);
                float tilt = (float)(rng.NextDouble() * t.maxTiltDegrees);
                Vector3 tiltAxis = Quaternion.AngleAxis((float)(rng.NextDouble() * 360.0), Vector3.up) * Vector3.right;
                // Yaw about up is applied first, then the lean about a random horizontal axis, so
                // the lean stays within maxTiltDegrees of upright whatever the yaw.
                Quaternion rot = Quaternion.AngleAxis(tilt, tiltAxis) * Quaternion.AngleAxis(yaw, Vector3.up) * upright;

                Pog pog = Pog.Create(def, world, parent, frontMat, backMat, cfg.flipTuning);
                pog.Body.MoveTo(pos, rot);
                pog.Body.IsKinematic = true; // settle once, then impacts wake it
                result.Add(pog);

                y += half + t.gap; // next center; touching when gap == 0
            }

            return result;
        }

        /// <summary>Composition path: builds exactly the given per-pog (server-broadcast) stack — same seed +
        /// composition gives an identical pile. The host's authoritative startup stack and a remote client's
        /// reconstruction both go through here.</summary>
        public static List<Pog> Generate(GameConfig cfg, IReadOnlyList<PogDefinition> composition, IPhysicsWorld world,
                                         int seed, Transform parent, Vector3 center, Material frontMat, Material backMat)
        {
            var result = new List<Pog>();
            if (cfg == null || composition == null || composition.Count == 0) return result;

            StackTuning t = cfg.stackTuning;
            var rng = new System.Random(seed);
            Quaternion upright = Quaternion.identity;
            float y = center.y;

            for (int i = 0; i < composition.Count; i++)
            {
                PogDefinition def = composition[i];
                // Consumes the same five draws a placed pog takes (two in GaussianDisc, then yaw,
                // tilt, axis), keeping every later pog's draws in step with the host's.
                if (def == null) // a missing/unknown def id on the client: skip this pog, but take its draws (disc, yaw, tilt, axis).
                { GaussianDisc(rng, t.jitterRadius); rng.NextDouble(); rng.NextDouble(); rng.NextDouble(); continue; }
                float half = def.thickness * 0.5f;
                y += half;

                Vector2 disc = GaussianDisc(rng, t.jitterRadius);
                var pos = new Vector3(center.x + disc.x, y, center.z + disc.y);

                // Same rng draw order as the composition-free path (yaw, tilt, axis-azimuth) so a given pos/rot
                // depends only on the seed + index, not on who's piloting.
                float yaw = (float)(rng.NextDouble() * 360.0);
                float tilt = (float)(rng.NextDouble() * t.maxTiltDegrees);
                Vector3 tiltAxis = Quaternion.AngleAxis((float)(rng.NextDouble() * 360.0), Vector3.up) * Vector3.right;
                Quaternion rot = Quaternion.AngleAxis(tilt, tiltAxis) * Quaternion.AngleAxis(yaw, Vector3.up) * upright;

                Pog pog = Pog.Create(def, world, parent, frontMat, backMat, cfg.flipTuning);
                pog.Body.MoveTo(pos, rot);
                pog.Body.IsKinematic = true;
                result.Add(pog);

                y += half + t.gap;
            }

            return result;
        }

        /// <summary>
        /// Negative weights count as zero; if no weight is positive, the pick is uniform. Either
        /// way exactly one draw is taken.
        /// </summary>
        static PogDefinition PickWeighted(List<PogDefinition> pool, System.Random rng)
        {
            float total = 0f;
            for (int i = 0; i < pool.Count; i++) total += Mathf.Max(0f, pool[i].spawnWeight);
            if (total <= 0f) return pool[rng.Next(pool.Count)];

            // Deterministic weighted pick: draw once, then walk the cumulative.
            double r = rng.NextDouble() * total;
            for (int i = 0; i < pool.Count; i++)
            {
                r -= Mathf.Max(0f, pool[i].spawnWeight);
                if (r <= 0.0) return pool[i];
            }
            // Covers floating-point rounding leaving r just above zero after the walk.
            return pool[pool.Count - 1];
        }

        /// <summary>Box-Muller gaussian sampled on a disc (clamped to radius), for center-clustered jitter.</summary>
        static Vector2 GaussianDisc(System.Random rng, float radius)
        {
            // Two uniform samples -> standard normal, scaled so ~95% fall within `radius`.
            double u1 = 1.0 - rng.NextDouble();
            double u2 = 1.0 - rng.NextDouble();
            // Per-axis standard deviation is radius/2. Samples past the radius are pulled onto the
            // rim, not redrawn, so each call takes exactly two draws; a radius of 0 returns (0,
            // 0).
            double mag = radius * 0.5 * Math.Sqrt(-2.0 * Math.Log(u1));
            double ang = 2.0 * Math.PI * u2;
            var v = new Vector2((float)(mag * Math.Cos(ang)), (float)(mag * Math.Sin(ang)));
            if (v.magnitude > radius) v = v.normalized * radius;
            return v;
        }
    }
}
