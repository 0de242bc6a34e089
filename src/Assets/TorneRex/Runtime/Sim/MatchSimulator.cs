using System.Collections.Generic;
using TorneRex.Core;
using TorneRex.Data;
using TorneRex.Gameplay;
using TorneRex.Physics;
using TorneRex.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TorneRex.Sim
{
    /// <summary>
    /// Deterministic match-flip path: build the pile, fly the slammer, settle, and read which POGs
    /// ended face-down — through the SAME shipped physics and thresholds used in a real match. Each
    /// turn runs in its own scene with a local 3D physics scene, with the simulation in
    /// <see cref="SimulationMode.Script"/> so nothing else advances while we step. Every turn also
    /// records per-frame body transforms, decimated to 30 Hz.
    /// </summary>
    public sealed class MatchSimulator
    {
        /// <summary>Slammer distance from arena center at which teammate physics is activated. The arena
        /// is radius 6 (rim at 6); the slammer launches from ~4.8 and flies inward. 1.6 keeps dormant
        /// teammate cost negligible (a handful of bodies) while activating in time for a whole-pile
        /// flip.</summary>
        private const float ActivationRadius = 1.6f;

        /// <summary>
        /// A static count gives every turn scene a unique name across simulator instances.
        /// </summary>
        private static int _sceneCounter;

        private readonly GameConfig _config;
        private readonly float _dt;

        public MatchSimulator(GameConfig config)
        {
            _config = config;
            // When fixedDeltaTime is zero or less, the step falls back to 1/90 s.
            _dt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 1f / 90f;
        }

        /// <summary>
        /// Simulate one shooter turn. <paramref name="seed"/> drives the generated pile (so biome /
        /// composition-reveal swaps are visible too); the spec is the throw. The 2D wrappers pass
        /// <paramref name="composition"/> to build a TCG-composed pile (kind + faces from a pogId list);
        /// without it both build the plain pool pile so "10 @ seed S" is byte-identical to
        /// <see cref="StackGenerator.Generate(GameConfig, IPhysicsWorld, int, Transform, Vector3, Material, Material, int)"/>.
        /// </summary>
        public TurnResult RunTurn(int seed, ThrowSpec spec, int count, Vector3 center = default,
            IReadOnlyList<PogDefinition> composition = null, SlammerDefinition slammerOverride = null)
        {
            // An empty composition counts as no composition, so the plain pool pile of count is
            // built instead.
            bool composed = composition != null && composition.Count > 0;
            int expected = composed ? composition.Count : count;
            var prevMode = UnityEngine.Physics.simulationMode;
            // The previous mode is saved above and restored in finally. Without Script mode the
            // engine would also step on its own between our Simulate calls.
            UnityEngine.Physics.simulationMode = SimulationMode.Script; // we drive stepping; no real-time advance
            _sceneCounter++;
            var scene = SceneManager.CreateScene("TorneRexSim_" + _sceneCounter,
                new CreateSceneParameters(LocalPhysicsMode.Physics3D));
            var root = new GameObject("SimTurn").transform;
            root.position = center;
            SceneManager.MoveGameObjectToScene(root.gameObject, scene);
            var phys = scene.GetPhysicsScene();
            IPhysicsWorld world = new PhysXWorld();
            List<Pog> pogs = null; Slammer slammer = null;
            try
            {
                // The ground must exist before the pile is generated so the POGs rest on its top
                // face.
                CreateGround(root, center);
                // Same rim backstop the live arena uses, so unwagered throws can't carry off the table.
                PlatformView.BuildRimWall(root, center, center.y, 6.4f);
                pogs = composed
                    ? StackGenerator.Generate(_config, composition, world, seed, root, center, null, null)
                    : StackGenerator.Generate(_config, world, seed, root, center, null, null, count);
                var slammerDef = slammerOverride != null ? slammerOverride : _config.slammer;
                slammer = Slammer.Create(slammerDef, world, root, null);
                Vector3 launchVel = ThrowMath.ResolveLaunchVelocity(spec, _config.throwTuning);
                slammer.ResetTo(spec.launchPoint, ThrowMath.LaunchRotation(spec));
                slammer.Launch(launchVel, ThrowMath.ComputeSpin(spec, launchVel, _config.spinTuning, slammerDef));

                // For example, at a 1/90 s step (1/30)/(1/90) = 3, so every 3rd step is captured.
                // Max(1) keeps a step longer than 1/30 s from giving 0, which would break the
                // modulo.
                int sampleEvery = Mathf.Max(1, Mathf.RoundToInt((1f / 30f) / _dt));

                // Recording capture: body transforms relative to the arena center.
                var rec = new SlamRecording { hz = 30 };
                var slammerTrack = new BodyTrack
                {
                    isSlammer = true, radius = slammerDef.radius, thickness = slammerDef.thickness,
                    frontColor = slammerDef.color, backColor = slammerDef.color * 0.7f,
                };
                rec.bodies.Add(slammerTrack);
                var pogTracks = new BodyTrack[pogs.Count];
                void Capture()
                {
                    slammerTrack.pos.Add(slammer.transform.position - center);
                    slammerTrack.rot.Add(slammer.transform.rotation);
                    for (int i = 0; i < pogs.Count; i++)
                    {
                        pogTracks[i].pos.Add(pogs[i].transform.position - center);
                        pogTracks[i].rot.Add(pogs[i].transform.rotation);
                    }
                }
                for (int i = 0; i < pogs.Count; i++)
                {
                    var pd = pogs[i].Definition;
                    pogTracks[i] = new BodyTrack
                    {
                        isSlammer = false, defId = pd.id, radius = pd.radius, thickness = pd.thickness,
                        frontColor = pd.faceUpColor, backColor = pd.faceDownColor,
                    };
                    rec.bodies.Add(pogTracks[i]);
                }
                Capture(); // frame 0 = the shooter instant

                RestThresholds thr = _config.restTuning.ToThresholds();
                // The fallback 0.34 is used when the config has no flip tuning.
                float flipDZ = _config.flipTuning != null ? _config.flipTuning.upDotDeadzone : 0.34f;

                // The shipped MatchController flow: teammate POGs stay KINEMATIC (no contact physics —
                // the slammer flies unimpeded and does not bounce at launch) until the slammer passes
                // into the pile, THEN we wake them, reset stats, and settle.
                float pileTop = center.y + StackHeightApprox(expected) + 0.7f;
                var det = new RestStateDetector();
                det.Begin();
                int steps = 0;
                // The 120 extra steps let the detector reach its own timeout before this hard cap
                // stops the loop.
                int maxSteps = Mathf.CeilToInt(thr.timeoutSeconds / _dt) + 120;
                bool activated = false;
                while (det.Active && steps < maxSteps)
                {
                    steps++;
                    // Activate teammates the instant the slammer is over/into the pile (falling *through*
                    // it = inside the disc and within its height band).
                    if (!activated)
                    {
                        Vector3 sp = slammer.transform.position;
                        var h = new Vector2(sp.x - center.x, sp.z - center.z);
                        // Only horizontal distance counts here, and the slammer must also be at or
                        // below pileTop.
                        if (h.magnitude < ActivationRadius && sp.y <= pileTop)
                        {
                            for (int i = 0; i < pogs.Count; i++)
                            {
                                pogs[i].ResetThrowStats();   // fresh flip counter for this attempt
                                pogs[i].Body.IsKinematic = false;
                                pogs[i].Body.WakeUp();
                            }
                            activated = true;
                        }
                    }
                    // Per-POG stepping starts only after activation, so flips are counted only
                    // from the moment the slammer reaches the pile.
                    if (activated)
                        for (int i = 0; i < pogs.Count; i++) pogs[i].SimStep(steps);
                    phys.Simulate(_dt);
                    det.Tick(world, in thr, _dt);
                    if (steps % sampleEvery == 0) Capture();
                }
                // The end-state is always appended, so the last frame can repeat the final
                // periodic sample.
                Capture(); // settled end-state
                // Every track gets one entry per Capture, so the slammer track's count equals each
                // POG track's count.
                rec.frameCount = slammerTrack.pos.Count;

                int wonCount = 0, commits = 0;
                var wonIdx = new List<int>();
                // This is the FNV-1a 32-bit offset basis. The result depends on POG order, so
                // generation order must stay stable for hashes to match.
                uint hash = 2166136261u;
                for (int i = 0; i < pogs.Count; i++)
                {
                    PogFaceState st = pogs[i].RefreshFaceState(flipDZ);
                    // Indices refer to the generated pile order, which is the same order as the
                    // recording's POG tracks after the slammer.
                    if (st == PogFaceState.FaceDown) { wonCount++; wonIdx.Add(i); }
                    commits += pogs[i].FlipCommits;
                    Vector3 up = pogs[i].transform.up;
                    hash = Mix(hash, Q(up.x)); hash = Mix(hash, Q(up.y)); hash = Mix(hash, Q(up.z));
                    hash = Mix(hash, (int)st);
                }

                return new TurnResult
                {
                    totalPogs = pogs.Count, wonCount = wonCount, commits = commits,
                    settleSteps = steps, finalHash = hash, wonIndices = wonIdx, recording = rec
                };
            }
            finally
            {
                // This runs even when the turn throws, so no sim objects or Script mode leak into
                // the next turn.
                if (root != null) Object.DestroyImmediate(root.gameObject);
                UnityEngine.Physics.simulationMode = prevMode;
                if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
            }
        }

        private void CreateGround(Transform parent, Vector3 center)
        {
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "SimGround";
            ground.transform.SetParent(parent, false);
            // A 1-unit-tall cube centred half a unit down puts its top face exactly at center.y.
            ground.transform.position = center + Vector3.down * 0.5f;
            ground.transform.localScale = new Vector3(50f, 1f, 50f);
        }

        /// <summary>Rough pile height for the activation Y band. Uses the first POG in the pool as
        /// representative (composed piles with mixed sizes are still within ~1.5× — close enough for a
        /// band that's ~1.5 × thickness tall + slack).</summary>
        private float StackHeightApprox(int count)
        {
            float thickness = 0.06f;
            float gap = 0f;
            if (_config != null)
            {
                if (_config.pogPool != null && _config.pogPool.Count > 0 && _config.pogPool[0] != null)
                    thickness = _config.pogPool[0].thickness;
                if (_config.stackTuning != null) gap = _config.stackTuning.gap;
            }
            // For example, 10 × (0.06 + 0) = 0.6.
            return count * (thickness + gap);
        }

        /// <summary>
        /// Values are rounded to thousandths before hashing, for example 0.70712 becomes 707.
        /// Differences smaller than that don't change the hash unless they cross a rounding
        /// boundary.
        /// </summary>
        private static int Q(float f) => Mathf.RoundToInt(f * 1000f);
        /// <summary>
        /// FNV-1a step applied to a whole int. unchecked lets the multiply wrap instead of
        /// throwing.
        /// </summary>
        private static uint Mix(uint h, int v) { unchecked { h ^= (uint)v; h *= 16777619u; } return h; }
    }

    /// <summary>The outcome of one simulated turn: who ended face-down, the flip commits, the settle step
    /// count, a hash of the final poses and the 30 Hz recording.</summary>
    public sealed class TurnResult
    {
        public int totalPogs;
        public int wonCount;
        public int commits;
        public int settleSteps;
        public uint finalHash;
        /// <summary>
        /// These are positions in the generated pile, not POG ids.
        /// </summary>
        public List<int> wonIndices;
        public SlamRecording recording;
    }
}
