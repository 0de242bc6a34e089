/*
 * Runs a pog-slamming sandbox. Start builds the materials, ground, platform, input, aim, spin and
 * throw components and the trajectory preview, subscribes to the input and throw events, then
 * generates a seeded pile. Generate makes a new PhysXWorld, re-registers the slammer in it, spawns
 * the stack and flags it frozen. After a throw, Update watches the slammer and activates the pile
 * when it comes close. FixedUpdate steps the pogs and ticks the rest detector, whose settle signal
 * makes OnSettled take face-down pogs as won and then restack the rest or regenerate. Two
 * coroutine batteries replay fixed throws on the same seed and log one report line per throw.
 */
using System;
using TorneRex.Core;
using TorneRex.Physics;
using TorneRex.Data;
using TorneRex.Input;
using TorneRex.Presentation;
using UnityEngine;

namespace TorneRex.Gameplay
{
    /// <summary>
    /// Orchestrator: generates the seeded pile, resolves the settled pile into won and remaining
    /// pogs, and wires throw/spin/preview. The pile freezes on generation and activates on
    /// slammer approach.
    /// </summary>
    public sealed class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Used as the aim target, the platform and ground anchor, the stack base height, the
        /// activation reference and the camera target's position.
        /// </summary>
        public Vector3 pileCenter = new Vector3(0f, 0f, 0f);
        public float groundSize = 50f;
        public GameConfig config;
        /// <summary>
        /// Passed to StackGenerator and to ThrowController.Setup. It is incremented on reset, on a
        /// cleared stack and by RegenerateNewSeed, and the batteries restore it before each run.
        /// </summary>
        public int seed = 12345;
        public CameraRig cameraRig;

        [Header("Camera controls")]
        public float zoomStep = 1f;
        public float orbitSpeed = 0.25f;
        public float angleRate = 30f;
        public float keyZoomSpeed = 9f;
        public float keyYawSpeed = 90f;

        /// <summary>
        /// Power used to draw the trajectory preview whenever no charge is in progress.
        /// </summary>
        [Range(0.05f, 1f)] public float idlePreviewPower = 0.35f;

        [Tooltip("Horizontal distance from pile centre at which an incoming slammer wakes the (frozen) pile.")]
        public float activationRadius = 1.6f;

        /// <summary>
        /// Begin is called on each throw. While it is Active the pogs are sim-stepped, and a true
        /// return from Tick triggers OnSettled.
        /// </summary>
        private readonly RestStateDetector _rest = new RestStateDetector();
        /// <summary>
        /// Update's approach check runs only while both of these flags are true. Generate and
        /// RestackRemaining set frozen and clear awaiting, OnThrown sets awaiting, and ActivatePile
        /// clears both.
        /// </summary>
        private bool _pileFrozen;
        private bool _awaitingApproach;

        private PhysXWorld _world;
        private PlayerInputRouter _input;
        private AimController _aim;
        private SpinInput _spin;
        private ThrowController _throw;
        private TrajectoryPreview _preview;
        private Material _pogFrontMat, _pogBackMat, _slammerMat, _groundMat, _lineMat;

        private Transform _pileParent;
        private System.Collections.Generic.List<Pog> _pogs;
        /// <summary>
        /// Reset to 0 on each throw and incremented once per fixed step while the detector is
        /// active. Each pog receives it through SimStep.
        /// </summary>
        private int _simStep;
        /// <summary>
        /// When above 0 it replaces config.stackTuning.count in Generate and StackHeightApprox.
        /// Only the stack-size battery sets it.
        /// </summary>
        private int _countOverride;
        /// <summary>
        /// While true, OnSettled records its stats and logs, but it leaves the pogs, slammer and
        /// seed untouched.
        /// </summary>
        private bool _suppressTurnReset;

        /// <summary>
        /// Written by OnSettled and read into the battery report lines. LastFaceUp receives the
        /// count of face-down (won) pogs.
        /// </summary>
        public int LastFaceUp;
        public int LastTotal;
        public int LastCommits;
        public float LastMaxScore;
        public float LastThreshold;
        public float LastSettleTime;
        /// <summary>
        /// Accumulates won pogs across turns. Only RegenerateNewSeed zeroes it; a reset request or
        /// a cleared stack keeps it.
        /// </summary>
        public int TotalWon;

        // ---------- public surface for the HUD / eval harness ----------
        public PhysXWorld World { get { return _world; } }
        public System.Collections.Generic.IReadOnlyList<Pog> Pogs { get { return _pogs; } }
        public ThrowController Throw { get { return _throw; } }
        public SpinInput Spin { get { return _spin; } }

        /// <summary>Advance the seed and regenerate the pile. Used by victory and by the HUD.</summary>
        public void RegenerateNewSeed()
        {
            // Unlike OnResetRequested, this also zeroes TotalWon before regenerating.
            seed++;
            TotalWon = 0;
            Generate();
        }

        private void Start()
        {
            // Restores normal time in case an earlier scene or session left it scaled.
            Time.timeScale = 1f;
            CreateMaterials();
            CreateGround();
            // The platform is placed at the pile centre with a collider, so the stack rests on it.
            PlatformView pv = new GameObject("StonePlatform").AddComponent<PlatformView>();
            pv.withCollider = true;
            pv.Place(pileCenter, pileCenter.y);

            _input = gameObject.AddComponent<PlayerInputRouter>();
            _aim = gameObject.AddComponent<AimController>();
            _aim.cam = Camera.main;
            _aim.pileCenter = pileCenter;
            _aim.planeY = pileCenter.y;

            _spin = gameObject.AddComponent<SpinInput>();

            _throw = gameObject.AddComponent<ThrowController>();
            _throw.config = config;
            _throw.aim = _aim;
            _throw.spin = _spin;
            // The launch point sits one unit above the configured launch height over the pile
            // centre, e.g. launchHeight 2 gives pileCenter.y + 3.
            _throw.LaunchPoint = pileCenter + Vector3.up * (config.throwTuning.launchHeight + 1.0f);
            _throw.AngleDeg = config.throwTuning.launchAngleDeg;

            // CreateMaterials must run first, because the preview line and marker use _lineMat and
            // the ground uses _groundMat.
            CreatePreview();

            _input.ChargeStarted += OnChargeStarted;
            _input.ChargeReleased += OnChargeReleased;
            _input.ResetRequested += OnResetRequested;
            _input.ThrowCancelled += OnThrowCancelled;
            _throw.Thrown += OnThrown;

            DebugTuningHUD hud = gameObject.AddComponent<DebugTuningHUD>();
            hud.sandbox = this;
            hud.config = config;

            // Generate runs last because it calls _throw.Setup, which needs the throw controller
            // and _slammerMat to exist.
            Generate();
        }

        private void OnChargeStarted() { _throw.BeginCharge(); }
        /// <summary>
        /// Clears the spin after Release so it does not carry over into the next charge.
        /// </summary>
        private void OnChargeReleased() { _throw.Release(); _spin?.ResetSpin(); }
        /// <summary>
        /// A reset keeps TotalWon and just moves to the next seed.
        /// </summary>
        private void OnResetRequested() { seed++; Generate(); }
        private void OnThrowCancelled() { _throw.CancelCharge(); }

        /// <summary>
        /// The pile is not woken here; this only arms Update's approach check and starts the settle
        /// detector.
        /// </summary>
        private void OnThrown(Slammer s, ThrowSpec spec)
        {
            _awaitingApproach = true;
            _simStep = 0;
            _rest.Begin();
        }

        private void ActivatePile()
        {
            // Each pog's throw stats are reset, its kinematic flag cleared and the body woken, so
            // it reacts to the incoming slammer.
            _pileFrozen = false;
            _awaitingApproach = false;
            if (_pogs == null) return;
            for (int i = 0; i < _pogs.Count; i++)
            {
                _pogs[i].ResetThrowStats();
                _pogs[i].Body.IsKinematic = false;
                _pogs[i].Body.WakeUp();
            }
        }

        /// <summary>
        /// Estimates stack height as count × (first pool entry's thickness + gap), e.g. 10 pogs ×
        /// (0.05 + 0.001) = 0.51. It falls back to 1 when the config pieces are missing.
        /// </summary>
        private float StackHeightApprox()
        {
            if (config == null || config.stackTuning == null || config.pogPool == null || config.pogPool.Count == 0)
                return 1f;
            return (_countOverride > 0 ? _countOverride : config.stackTuning.count) * (config.pogPool[0].thickness + config.stackTuning.gap);
        }

        // ---------- test hooks (eval harness) ----------
        public void DebugAutoThrow()
        {
            // Aims at the pile centre and throws at full power with the current angle and spin.
            if (_aim == null || _throw == null) return;
            _aim.ForceAim(pileCenter);
            _throw.ForceThrow(1f);
        }

        private struct Scenario
        {
            public string label;
            public Vector3 aimOffset;
            public float power;
            public float angle;
            public Vector2 spinOffset;
            public float curl;
        }

        /// <summary>
        /// Rim offsets of 0.45 aim off-centre along X or Z. spinOffset and curl feed
        /// SpinInput.SetSpinForTest.
        /// </summary>
        private static Scenario[] BuildScenarios()
        {
            return new[]
            {
                new Scenario { label = "center weak  a55", aimOffset = Vector3.zero, power = 0.40f, angle = 55f,
                    spinOffset = Vector2.zero, curl = 0f },
                new Scenario { label = "center strong a55", aimOffset = Vector3.zero, power = 1.00f, angle = 55f,
                    spinOffset = Vector2.zero, curl = 0f },
                new Scenario { label = "rimX strong  a45", aimOffset = new Vector3(0.45f, 0f, 0f), power = 1.00f,
                    angle = 45f, spinOffset = Vector2.zero, curl = 0f },
                new Scenario { label = "rimX strong  a55", aimOffset = new Vector3(0.45f, 0f, 0f), power = 1.00f,
                    angle = 55f, spinOffset = Vector2.zero, curl = 0f },
                new Scenario { label = "rimX strong  a65", aimOffset = new Vector3(0.45f, 0f, 0f), power = 1.00f,
                    angle = 65f, spinOffset = Vector2.zero, curl = 0f },
                new Scenario { label = "rimZ medium  a50", aimOffset = new Vector3(0f, 0f, 0.45f), power = 0.80f,
                    angle = 50f, spinOffset = Vector2.zero, curl = 0f },
                new Scenario { label = "rimX backspin a50", aimOffset = new Vector3(0.45f, 0f, 0f), power = 1.00f,
                    angle = 50f, spinOffset = new Vector2(0f, 1f), curl = 0f },
                new Scenario { label = "rimX curl    a55", aimOffset = new Vector3(0.45f, 0f, 0f), power = 1.00f,
                    angle = 55f, spinOffset = Vector2.zero, curl = 1f },
            };
        }

        /// <summary>Auto-runs the throw-profile battery: rebuilds the SAME pile (saved seed), throws each
        /// scenario at it, waits for settle, appends one report line, then restores the seed.</summary>
        public void RunScenarioBattery()
        {
            // Stops any running battery so two coroutines never share the seed and suppression
            // flag.
            StopAllCoroutines();
            StartCoroutine(ScenarioBattery());
        }

        private System.Collections.IEnumerator ScenarioBattery()
        {
            Time.timeScale = 1f;
            _suppressTurnReset = true;
            // The seed is saved so each scenario rebuilds the identical pile.
            int saved = seed;
            Scenario[] scen = BuildScenarios();
            var results = new System.Collections.Generic.List<string>();

            for (int i = 0; i < scen.Length; i++)
            {
                Scenario s = scen[i];
                seed = saved;
                Generate();
                // This wait uses real time, so it is unaffected by Time.timeScale.
                yield return new WaitForSecondsRealtime(0.6f); // let it freeze

                _aim.ForceAim(pileCenter + s.aimOffset);
                _throw.AngleDeg = s.angle;
                _spin.SetSpinForTest(s.spinOffset, s.curl);
                _throw.ForceThrow(s.power);

                float elapsed = 0f;
                yield return null; // let the throw activate the pile
                // wait until settle (detector done) with a safety cap
                while (_rest.Active && elapsed < 6.0f) { elapsed += Time.unscaledDeltaTime; yield return null; }

                results.Add(string.Format("{0} -> faceUp {1,2}/{2}  commits {3,2}  settle {4:0.0}s  score {5:0.00}/{6:0.00}",
                    s.label, LastFaceUp, LastTotal, LastCommits, LastSettleTime, LastMaxScore, LastThreshold));
                yield return new WaitForSecondsRealtime(0.25f);
            }

            // The seed is restored but no Generate follows, so the last scenario's pile stays in
            // the scene.
            seed = saved;
            _suppressTurnReset = false;
            Debug.Log("[TorneRex][Battery]\n" + string.Join("\n", results));
        }

        /// <summary>Sweeps 1 / 2 / 3 / 5 / 8 / 16 pogs to separate throw randomness from stack complexity.
        /// Each (size, throw) pair regenerates the same pile and throws once.</summary>
        public void RunStackSizeBattery()
        {
            StopAllCoroutines();
            StartCoroutine(StackSizeBattery());
        }

        private System.Collections.IEnumerator StackSizeBattery()
        {
            Time.timeScale = 1f;
            _suppressTurnReset = true;
            int savedSeed = seed;
            // The count override is saved too, because every run forces its own stack size.
            int savedOverride = _countOverride;

            (string label, Vector3 offset, float power, float angle)[] profiles =
            {
                ("center a12 P1.0", Vector3.zero,                1.0f, 12f),
                ("rim    a12 P1.0", new Vector3(0.3f, 0f, 0f),    1.0f, 12f),
                ("rim    a20 P0.7", new Vector3(0.3f, 0f, 0f),    0.7f, 20f),
            };
            // Six sizes times three profiles gives 18 throws, each on a freshly generated pile
            // with the same seed.
            int[] sizes = { 1, 2, 3, 5, 8, 16 };
            var results = new System.Collections.Generic.List<string>();

            foreach (int n in sizes)
            foreach (var p in profiles)
            {
                // Setting the override before Generate makes the pile exactly n pogs tall.
                _countOverride = n;
                seed = savedSeed;
                Generate();
                yield return new WaitForSecondsRealtime(0.5f);

                _aim.ForceAim(pileCenter + p.offset);
                _throw.AngleDeg = p.angle;
                _spin.SetSpinForTest(Vector2.zero, 0f);
                _throw.ForceThrow(p.power);

                float elapsed = 0f;
                yield return null;
                while (_rest.Active && elapsed < 6.0f) { elapsed += Time.unscaledDeltaTime; yield return null; }

                // The won denominator is n, the forced stack size, rather than LastTotal.
                results.Add(string.Format("N={0,2}  {1} -> won {2}/{3}  commits {4}  score {5:0.00}/{6:0.00}",
                    n, p.label, LastFaceUp, n, LastCommits, LastMaxScore, LastThreshold));
                yield return new WaitForSecondsRealtime(0.2f);
            }

            _countOverride = savedOverride;
            seed = savedSeed;
            _suppressTurnReset = false;
            // Regenerates with the restored seed and count so play resumes on the normal pile.
            Generate();
            Debug.Log("[TorneRex][StackSizeBattery]\n" + string.Join("\n", results));
        }

        private void FixedUpdate()
        {
            // Nothing runs until Start has created the world and a rest-tuning config exists.
            if (_world == null || config == null || config.restTuning == null) return;
            if (_rest.Active && _pogs != null)
            {
                _simStep++;
                for (int i = 0; i < _pogs.Count; i++) _pogs[i].SimStep(_simStep);
            }
            // Thresholds are rebuilt from config every fixed step, so tuning edits take effect
            // immediately.
            RestThresholds th = config.restTuning.ToThresholds();
            if (_rest.Tick(_world, in th, Time.fixedDeltaTime)) OnSettled();
        }

        private void OnSettled()
        {
            if (_pogs == null) return;

            // Falls back to a 0.34 up-dot deadzone when flipTuning is absent.
            float dz = (config.flipTuning != null) ? config.flipTuning.upDotDeadzone : 0.34f;
            var keep = new System.Collections.Generic.List<Pog>();
            var won = new System.Collections.Generic.List<Pog>();
            int commits = 0; float maxS = 0f, maxT = 0f;
            for (int i = 0; i < _pogs.Count; i++)
            {
                Pog p = _pogs[i];
                PogFaceState st = p.RefreshFaceState(dz);
                commits += p.FlipCommits;
                // The threshold recorded is the one from the same pog that produced the highest
                // flip score.
                if (p.MaxFlipScore > maxS) { maxS = p.MaxFlipScore; maxT = p.MaxThreshold; }
                // Only FaceDown counts as won; every other face state stays in the pile.
                if (st == PogFaceState.FaceDown) won.Add(p); else keep.Add(p);
            }
            LastFaceUp = won.Count; LastTotal = _pogs.Count;
            LastCommits = commits; LastMaxScore = maxS; LastThreshold = maxT;
            LastSettleTime = _rest.Elapsed;
            Debug.Log(string.Format("[TorneRex] Settled in {0:0.00}s — won {1}/{2}, {3} remain | commits {4} | score {5:0.00}/{6:0.00}",
                _rest.Elapsed, won.Count, _pogs.Count, keep.Count, commits, maxS, maxT));

            // Stats stay recorded, but the battery coroutine does its own regeneration.
            if (_suppressTurnReset) return; // eval/battery harness manages its own regeneration

            TotalWon += won.Count;
            for (int i = 0; i < won.Count; i++)
            {
                // Each won pog is unregistered from the world before its GameObject is destroyed,
                // so the world holds no destroyed bodies.
                _world.Unregister(won[i].Body);
                Destroy(won[i].gameObject);
            }
            _pogs = keep;
            // Parks the slammer so it is out of the way before the restack or regeneration.
            _throw.ParkSlammer();

            // An empty pile moves to the next seed; TotalWon is kept.
            if (_pogs.Count == 0)
            {
                Debug.Log("[TorneRex] Stack cleared! Regenerating a fresh pile.");
                seed++;
                Generate();
            }
            else
            {
                RestackRemaining();
            }
        }

        private void RestackRemaining()
        {
            // Stacks survivors upward from the pile base with each centre half a thickness above
            // the one below, e.g. thickness 0.05 and gap 0.001 put the centres at 0.025 and 0.076.
            Quaternion upright = Quaternion.identity;
            float dz = (config.flipTuning != null) ? config.flipTuning.upDotDeadzone : 0.34f;
            float gap = (config.stackTuning != null) ? config.stackTuning.gap : 0.001f;
            float cy = pileCenter.y;
            for (int i = 0; i < _pogs.Count; i++)
            {
                Pog p = _pogs[i];
                float ht = p.Definition.thickness * 0.5f;
                cy += ht;
                // Each pog gets a yaw of (i × 47) mod 360 degrees: 0, 47, 94 and so on, with i = 8
                // giving 16.
                Quaternion rot = Quaternion.AngleAxis((i * 47) % 360, Vector3.up) * upright;
                // Velocities are zeroed and the body made kinematic before the move, so it stays
                // put until ActivatePile.
                p.Body.LinearVelocity = Vector3.zero; p.Body.AngularVelocity = Vector3.zero;
                p.Body.IsKinematic = true;
                p.Body.MoveTo(new Vector3(pileCenter.x, cy, pileCenter.z), rot);
                // Face state is refreshed after the move to match the new upright pose.
                p.RefreshFaceState(dz);
                cy += ht + gap;
            }
            _pileFrozen = true; _awaitingApproach = false;
        }

        private void Generate()
        {
            // Destroys the previous pile's parent together with its pogs.
            if (_pileParent != null) Destroy(_pileParent.gameObject);

            // Every generation gets a fresh world, so the slammer must be set up and re-registered
            // in it.
            _world = new PhysXWorld();
            _throw.Setup(_world, _slammerMat, seed);
            _throw.ReRegister(_world);

            _pileParent = new GameObject("Pile").transform;
            _pileParent.position = pileCenter;

            // Uses the override when set, otherwise the configured stack count.
            int n = _countOverride > 0 ? _countOverride : config.stackTuning.count;
            _pogs = StackGenerator.Generate(config, _world, seed, _pileParent, pileCenter,
                _pogFrontMat, _pogBackMat, n);

            _pileFrozen = true;
            _awaitingApproach = false;

            if (cameraRig != null)
            {
                cameraRig.target = _pileParent;
                // Camera limits are reapplied and the current distance is clamped into the new
                // 0.8–5 range.
                cameraRig.minDistance = 0.8f; cameraRig.maxDistance = 5f;
                cameraRig.minPitch = 28f; cameraRig.maxPitch = 85f;
                cameraRig.distance = Mathf.Clamp(cameraRig.distance, cameraRig.minDistance, cameraRig.maxDistance);
            }
        }

        private void Update()
        {
            // Skips input until Start has added the router and a config is assigned.
            if (_input == null || config == null) return;
            _aim.UpdateAim(_input.PointerPosition);
            _spin.Tick(_input, Time.deltaTime);
            _throw.TickCharge(Time.deltaTime);

            if (cameraRig != null)
            {
                // Scroll zoom grows with distance: the factor is max(1, distance × 0.2), so it is
                // 1 at distance 5 and 2 at distance 10.
                if (Mathf.Abs(_input.ScrollDelta) > 0.01f)
                    cameraRig.AddZoom(-Mathf.Sign(_input.ScrollDelta) * zoomStep * Mathf.Max(1f, cameraRig.distance * 0.2f));
                // Positive dir zooms out and negative zooms in. Holding both keys cancels out.
                float dir = ((_input.ZoomOutHeld ? 1f : 0f) - (_input.ZoomInHeld ? 1f : 0f));
                if (dir != 0f) cameraRig.AddZoom(dir * keyZoomSpeed * Time.deltaTime);
                float yawDir = ((_input.OrbitRightHeld ? 1f : 0f) - (_input.OrbitLeftHeld ? 1f : 0f));
                if (yawDir != 0f) cameraRig.AddYaw(yawDir * keyYawSpeed * Time.deltaTime);
                if (_input.OrbitHeld)
                {
                    cameraRig.AddYaw(_input.PointerDelta.x * orbitSpeed);
                    cameraRig.AddPitch(-_input.PointerDelta.y * orbitSpeed);
                }
            }

            // The angle keys change the angle at angleRate degrees per second, clamped to the
            // throw controller's min and max.
            if (_input.AngleDownHeld) _throw.AngleDeg = Mathf.Clamp(_throw.AngleDeg - angleRate * Time.deltaTime, _throw.minAngle, _throw.maxAngle);
            if (_input.AngleUpHeld) _throw.AngleDeg = Mathf.Clamp(_throw.AngleDeg + angleRate * Time.deltaTime, _throw.minAngle, _throw.maxAngle);

            if (_pileFrozen && _awaitingApproach && _throw.Slammer != null)
            {
                Vector3 sp = _throw.Slammer.transform.position;
                float d = new Vector2(sp.x - pileCenter.x, sp.z - pileCenter.z).magnitude;
                // The pile wakes once the slammer is within activationRadius horizontally and
                // below the estimated stack top plus 0.7, e.g. below y 1.21 for a 0.51-tall stack
                // at y 0.
                if (d < activationRadius && sp.y < pileCenter.y + StackHeightApprox() + 0.7f)
                    ActivatePile();
            }

            // The preview shows the live charge power while charging and idlePreviewPower
            // otherwise.
            float effPower = _throw.IsCharging ? _throw.Power : idlePreviewPower;
            // Drawn only when PreviewVelocity succeeds. It uses the same gravity, slammer damping
            // and fixed step as the simulation, and pileCenter.y as the landing height.
            if (_preview != null && _throw.PreviewVelocity(effPower, out var launchPoint, out var velocity))
                _preview.Show(launchPoint, velocity, UnityEngine.Physics.gravity.y, config.slammer.linearDamping,
                              Time.fixedDeltaTime, config.throwTuning.previewSteps, pileCenter.y);
        }

        // ---------- view / materials ----------
        private void CreatePreview()
        {
            GameObject ro = new GameObject("TrajectoryPreview");
            // Parented to the controller so it shares its lifetime.
            ro.transform.SetParent(transform, false);
            LineRenderer lr = ro.AddComponent<LineRenderer>();
            lr.material = _lineMat; lr.widthMultiplier = 0.05f; lr.numCapVertices = 2;
            lr.textureMode = LineTextureMode.Stretch;
            _preview = ro.AddComponent<TrajectoryPreview>();

            GameObject lm = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            lm.name = "LandingMarker";
            // The collider is removed so the landing marker never touches the physics bodies.
            Destroy(lm.GetComponent<Collider>());
            lm.transform.localScale = Vector3.one * 0.25f;
            lm.GetComponent<MeshRenderer>().sharedMaterial = _lineMat;
            _preview.landingMarker = lm.transform;
        }

        private void CreateMaterials()
        {
            // Looks up the URP Lit and Unlit shaders; the line material falls back to Lit when
            // Unlit is not found.
            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");

            _pogFrontMat = new Material(lit);
            _pogBackMat = new Material(lit);
            // Uses the configured back texture, or a flat blue-grey colour when none is set.
            if (config != null && config.backTexture != null) _pogBackMat.SetTexture("_BaseMap", config.backTexture);
            else _pogBackMat.SetColor("_BaseColor", new Color(0.2f, 0.3f, 0.5f));

            _slammerMat = new Material(lit);
            _slammerMat.SetColor("_BaseColor", new Color(0.85f, 0.12f, 0.12f));

            _groundMat = new Material(lit);
            _groundMat.SetColor("_BaseColor", Color.white);
            Texture2D dirt = Resources.Load<Texture2D>("StoneGroundAlbedo");
            Texture2D nrm = Resources.Load<Texture2D>("StoneGroundNormal");
            if (dirt != null)
            {
                _groundMat.SetTexture("_BaseMap", dirt);
                // Albedo and normal maps tile 7× across the ground.
                _groundMat.SetTextureScale("_BaseMap", new Vector2(7f, 7f));
            }
            if (nrm != null)
            {
                _groundMat.SetTexture("_BumpMap", nrm); _groundMat.SetTextureScale("_BumpMap", new Vector2(7f, 7f));
                _groundMat.EnableKeyword("_NORMALMAP"); _groundMat.SetFloat("_BumpScale", 0.8f);
            }
            _groundMat.SetFloat("_Smoothness", 0.08f);

            _lineMat = new Material(unlit != null ? unlit : lit);
            _lineMat.SetColor("_BaseColor", new Color(1f, 0.8f, 0.3f));
        }

        private void CreateGround()
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = "Ground";
            // A 1-unit-tall cube centred 0.62 below the pile puts the ground's top face at
            // pileCenter.y − 0.12.
            g.transform.position = pileCenter + Vector3.down * 0.62f;
            g.transform.localScale = new Vector3(groundSize, 1f, groundSize);
            g.GetComponent<MeshRenderer>().sharedMaterial = _groundMat;
            g.GetComponent<BoxCollider>().sharedMaterial = new PhysicsMaterial("Ground")
                { dynamicFriction = 0.6f, staticFriction = 0.7f, bounciness = 0f };

            // Subtle depth fog so the textured floor fades toward the backdrop horizon.
            Camera cam = Camera.main;
            RenderSettings.fog = true;
            // The fog colour matches the main camera's background, so distant ground fades into
            // it; without a camera a dark fallback is used.
            RenderSettings.fogColor = (cam != null) ? cam.backgroundColor : new Color(0.06f, 0.07f, 0.09f);
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = 12f;
            RenderSettings.fogEndDistance = 18f;
        }
    }
}
