/*
 * Renders a pog-slamming match from recorded slams and collects the player's aim, spin, tilt and
 * charge for the next throw. A seeded pile of pog bodies is built by EnsurePile, which Update
 * calls every frame but which rebuilds only when the pile's seed/composition signature changes.
 * When ThrowController fires Thrown, online mode sends the spec to the client, whose recording
 * later arrives through RecordingReady. Practice mode runs a local MatchSimulator against the same
 * seed and count the pile was built from, then feeds its recording into the same OnRecordingReady
 * path. Playback interpolates body 0 as the slammer and bodies 1.. as pogs, firing derived effect
 * events as their times pass, and blocks input until it ends.
 */
using System.Collections.Generic;
using TorneRex.Core;
using TorneRex.Data;
using TorneRex.Gameplay;
using TorneRex.Input;
using TorneRex.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace TorneRex.Sim
{
    /// <summary>
    /// The ONLINE match, rendered naturally: the real pogs and slammer are the bodies. You aim
    /// + charge; <see cref="ThrowController"/> (launchLocally=false) submits the spec to
    /// <see cref="OnlineClient"/>, whose authoritative recording comes back via RecordingReady
    /// and we play the pogs themselves for it (ApplyFrame).
    /// </summary>
    public sealed class OnlineMatchView : MonoBehaviour
    {
        /// <summary>
        /// World offset for the whole scene: ApplyFrame adds it to every recorded position, and it
        /// also places the pile parent, the aim plane and the launch point.
        /// </summary>
        public Vector3 center = Vector3.zero;
        public GameConfig config;
        public OnlineClient client;
        /// <summary>
        /// Read only in practice mode, to look up the slammer definition passed to the local
        /// simulator.
        /// </summary>
        public string selectedSlammerId = "standard";

        // ---- Practice mode (no server; local MatchSimulator) ----
        public bool practiceMode;
        public PogCatalog catalog;
        public PogArtCache artCache;
        /// <summary>
        /// Power used to draw the trajectory preview while the player is not charging.
        /// </summary>
        [Range(0.05f, 1f)] public float idlePreviewPower = 0.35f;
        /// <summary>
        /// Seed and count of the pile EnsurePile last built; practice turns simulate against these
        /// so the result matches the pile on screen.
        /// </summary>
        private int _pileSeed = int.MinValue, _pileCount = -1;   // deterministic re-derive guard
        /// <summary>
        /// For example, seed 42 with a 12-pog uniform deal gives "42:12", while an explicit pile
        /// gives "42:D:" followed by its comma-joined ids.
        /// </summary>
        private string _pileSig = "";                             // comp signature (seed:count or seed:D:ids)
        private int _practiceStackSize = 12;                      // UI count when deck-driven

        /// <summary>Set the practice deck from def ids (null/empty = legacy uniform deal).</summary>
        public void SetPracticeComposition(string[] defIds)
        {
            // FallbackDef reads config.pogPool, so config is loaded before the comp is built.
            if (config == null) config = GameConfigLoader.Load();
            // An empty array is stored as null so later checks only need to test for null or zero
            // length.
            _deckBase = (defIds != null && defIds.Length > 0) ? defIds : null;
            // The seed is untouched; the new id list alone changes the pile signature, so the next
            // EnsurePile rebuilds.
            BuildPracticeComp(_practiceStackSize);
        }

        /// <summary>Deal a pile of <paramref name="n"/> pogs, cycling the selected deck if one is set (else the UI count).</summary>
        private void BuildPracticeComp(int n)
        {
            // Same 1..20 range that SetPracticeCount enforces.
            n = Mathf.Clamp(n, 1, 20);
            // Without a deck the explicit comp is cleared, and practice falls back to the
            // count-based uniform deal inside EnsurePile.
            if (_deckBase == null || _deckBase.Length == 0) { _practiceDefIds = null; _practiceComp = null; return; }
            var ids = new string[n];
            var defs = new List<PogDefinition>(n);
            for (int i = 0; i < n; i++)
            {
                // Cycling example: a 3-id deck dealt into 7 pogs uses deck entries 0,1,2,0,1,2,0.
                string id = _deckBase[i % _deckBase.Length];
                PogDefinition def = catalog != null ? catalog.Get(id) : null;
                if (def == null) def = FallbackDef();
                // If even the fallback is unavailable, the whole explicit comp is dropped rather
                // than kept partly built.
                if (def == null) { _practiceDefIds = null; _practiceComp = null; return; }
                ids[i] = id; defs.Add(def);
            }
            // ids and defs stay index-aligned; ReducePracticePile depends on position i meaning
            // the same pog in both.
            _practiceDefIds = ids; _practiceComp = defs; _practiceCount = n;
        }
        /// <summary>
        /// Created in Start only when practiceMode is set; OnThrown uses it only in that mode.
        /// </summary>
        private MatchSimulator _sim;
        private int _practiceCount;
        private string[] _practiceDefIds;        // explicit pile ids; null → catalog common (legacy)
        private List<PogDefinition> _practiceComp; // explicit pile defs; null → legacy common
        private string[] _deckBase;              // selected deck ids to cycle (null = legacy common)
        private int _practiceSeed;
        private bool _practiceReduceMode;
        /// <summary>
        /// Set 1.5 s after a practice playback ends; Update then picks a new seed so a fresh pile
        /// is dealt.
        /// </summary>
        private float _regenAt;                  // pile queued for fresh regen at this time (0 = none)
        private float _focusGuardUntil;          // unscaled time until which chargeable input is ignored (post re-focus)

        /// <summary>Practice reduce: next turn is judged against the pile with this turn's winners
        /// removed. Local-only — server matches stay authoritative.</summary>
        public void SetPracticeReduceMode(bool on)
        {
            _practiceReduceMode = on;
            // Toggling gets a fresh full deal.
            BuildPracticeComp(_practiceStackSize);
            // Random.Range with int bounds excludes the upper bound, so seeds fall in
            // 1..int.MaxValue-1.
            _practiceSeed = Random.Range(1, int.MaxValue);
        }

        /// <summary>Remove this turn's winning pogs from the competition for the next turn.</summary>
        private void ReducePracticePile(List<int> wonIndices)
        {
            // Reduction runs only when ids and defs are aligned and at least one index was won;
            // wonIndices refer to positions in the pile just played.
            if (_practiceComp != null && _practiceDefIds != null && _practiceDefIds.Length == _practiceComp.Count
                && wonIndices != null && wonIndices.Count > 0)
            {
                // A set makes repeated indices harmless.
                var won = new HashSet<int>(wonIndices);
                var defs = new List<PogDefinition>(_practiceComp.Count);
                var ids = new List<string>(_practiceComp.Count);
                // Example: a 5-pog pile with winners {1,3} keeps former pogs 0, 2 and 4, in that
                // order.
                for (int i = 0; i < _practiceComp.Count; i++)
                    if (!won.Contains(i)) { defs.Add(_practiceComp[i]); ids.Add(_practiceDefIds[i]); }
                _practiceComp = defs;
                // The seed is kept, but the shorter id list yields a new signature, so the next
                // EnsurePile call from Update rebuilds the smaller pile.
                _practiceDefIds = ids.ToArray();
            }
            // Nothing survived (or no pile yet) → back to a full deal; otherwise EnsurePile rebuilds next frame.
            if (_practiceComp == null || _practiceComp.Count == 0)
            {
                // Every pog won: deal the full deck again under a new seed.
                BuildPracticeComp(_practiceStackSize);
                _practiceSeed = Random.Range(1, int.MaxValue);
            }
        }

        private PlayerInputRouter _input;
        private AimController _aim;
        private SpinInput _spin;
        private ThrowController _throw;
        private TrajectoryPreview _preview;
        private Material _pogFrontMat, _pogBackMat, _lineMat;
        private Material[] _slammerMats;
        private Material _slammerRimMat;
        private Transform _pileParent;
        private List<Pog> _pogs;
        private GameObject _slammerGo;
        private CameraRig _rig;
        /// <summary>
        /// Recording being played; TickPlayback reads it only while _playing is true.
        /// </summary>
        private SlamRecording _rec;
        /// <summary>
        /// Seconds since playback began, in scaled time.
        /// </summary>
        private float _playT;
        private bool _playing;
        /// <summary>
        /// Recomputed on each non-playing Update; the ChargeStarted handler checks it before a
        /// charge can begin.
        /// </summary>
        private bool _canThrow;
        private SlamFx _fx;
        private List<SlamEvent> _events;
        /// <summary>
        /// Next event to fire; the firing loop stops at the first event later than _playT, so
        /// events are consumed in list order.
        /// </summary>
        private int _evtIdx;
        private Light _keyLight, _fillLight;
        private UniversalAdditionalCameraData _camData;
        /// <summary>
        /// _postWasOn keeps the camera's original post-processing flag; _postToggled makes sure it
        /// is captured once and restored in OnDestroy.
        /// </summary>
        private bool _postWasOn, _postToggled;

        // ---- Camera controls (mirror the sandbox: wheel zoom, Ctrl+drag orbit, Q/E zoom, A/D yaw, tilt keys) ----
        [Header("Camera controls (mirror the sandbox)")]
        public float zoomStep = 1f;
        public float orbitSpeed = 0.25f;
        public float angleRate = 30f;
        public float keyZoomSpeed = 9f;
        public float keyYawSpeed = 90f;

        public bool IsPlaying => _playing;
        public void SetPracticeCount(int n)
        {
            // Clamped to the same 1..20 range as BuildPracticeComp.
            _practiceStackSize = Mathf.Clamp(n, 1, 20);
            // With a deck, the comp is re-dealt at the new size; without one, the changed count
            // alters the "seed:count" signature, so EnsurePile rebuilds on the next frame.
            if (_deckBase != null && _deckBase.Length > 0) BuildPracticeComp(_practiceStackSize);
            else _practiceCount = _practiceStackSize;    // legacy uniform deal flows through EnsurePile
        }
        public bool IsCharging => _throw != null && _throw.IsCharging;
        public PlayerInputRouter Input => _input;
        /// <summary>Test-only: set the spin offsets directly (no pointer synthesis).</summary>
        public void SetSpinDirect(Vector2 clickOffset) { _spin?.SetSpinForTest(clickOffset, _spin.CurlInput); }
        /// <summary>
        /// These accessors read zero until Start has created the controllers.
        /// </summary>
        public float ChargePower => _throw != null ? _throw.Power : 0f;
        public Vector2 ClickOffset => _spin != null ? _spin.ClickOffset : Vector2.zero;
        public float CurlInput => _spin != null ? _spin.CurlInput : 0f;
        public float AngleDeg => _throw != null ? _throw.AngleDeg : 0f;
        public float TiltDeg => _throw != null ? _throw.TiltDeg : 0f;

        /// <summary>Fires (wonCount, totalPogs) after each practice turn — play-screen HUD hook.</summary>
        public event System.Action<int, int> PracticeThrowResult;

        /// <summary>Render a pile pre-launch (title preview): build the same seeded pile the match will use. Client only — no sim/throw/network.</summary>
        public void PreviewPile(int seed, int count)
        {
            // May run before Start, so config, materials, camera rig and lighting are created here
            // on demand.
            if (config == null) config = GameConfigLoader.Load();
            if (config == null) return;
            if (_pogFrontMat == null) CreateMaterials();
            EnsureCameraRig();
            SetupLighting();
            // No ids are passed, so the signature is "seed:count"; a later EnsurePile with the
            // same seed and count reuses this pile.
            EnsurePile(seed, count);
        }

        private void Start()
        {
            if (config == null) config = GameConfigLoader.Load();
            // Disabling the component keeps Update from running without a config.
            if (config == null) { Debug.LogError("[TorneRex][OnlineView] No GameConfig (expected in Resources)."); enabled = false; return; }
            CreateMaterials();
            EnsureCameraRig();
            SetupLighting();

            // stone plate (view-only; poses come only from the recording)
            var pp = new GameObject("StonePlatform");
            pp.transform.SetParent(transform, false);
            pp.AddComponent<PlatformView>().Place(center, center.y);

            _fx = gameObject.AddComponent<SlamFx>();
            _fx.SetCamera(_rig);
            _input = gameObject.AddComponent<PlayerInputRouter>();
            _aim = gameObject.AddComponent<AimController>();
            // Aim is projected onto a horizontal plane at the pile's height, seen through the main
            // camera.
            _aim.cam = Camera.main; _aim.pileCenter = center; _aim.planeY = center.y;
            _spin = gameObject.AddComponent<SpinInput>();
            _throw = gameObject.AddComponent<ThrowController>();
            _throw.config = config; _throw.aim = _aim; _throw.spin = _spin;
            _throw.launchLocally = false;                                  // server produces the result
            // Launch point sits one unit above the configured launch height over the pile center.
            _throw.LaunchPoint = center + Vector3.up * (config.throwTuning.launchHeight + 1f);
            _throw.AngleDeg = config.throwTuning.launchAngleDeg;
            // Lower bound of 0.1 keeps the charge oscillation from stalling at a zero setting.
            _throw.chargeOscillateSpeed = Mathf.Max(0.1f, GameSettings.PowerSpeed);  // same mapping as offline
            CreatePreview(); CreateSlammerVisual();

            // A charge is refused within the focus guard window, while a chat InputField is
            // selected, or when it is not the player's throw.
            _input.ChargeStarted += () => { if (Time.unscaledTime < _focusGuardUntil) return; if (IsTypingInChat()) return; if (_canThrow) _throw.BeginCharge(); };
            // Spin is cleared after each release so the next throw starts from no offset.
            _input.ChargeReleased += () => { if (_throw.IsCharging) { _throw.Release(); _spin?.ResetSpin(); } };
            _throw.Thrown += OnThrown;

            if (client != null)
            {
                client.useBuiltinPlayback = false;                         // we play ourselves
                client.RecordingReady += OnRecordingReady;
            }
            // If SetPracticeCount never set a count, the pile size comes from stackTuning, or 12
            // when that is missing.
            if (practiceMode) { _sim = new MatchSimulator(config); if (_practiceCount <= 0) _practiceCount = config.stackTuning != null ? config.stackTuning.count : 12; _practiceSeed = Random.Range(1, int.MaxValue); }
        }

        private void OnDestroy()
        {
            if (client != null) client.RecordingReady -= OnRecordingReady;
            // Restores the camera's post-processing flag only if SetupLighting actually changed
            // it.
            if (_postToggled && _camData != null) _camData.renderPostProcessing = _postWasOn;
        }

        private void OnApplicationFocus(bool focused)
        {
            // the click that re-focuses the window must not start a charge
            if (focused) _focusGuardUntil = Time.unscaledTime + 0.3f;
        }

        private static bool IsTypingInChat()
        {
            // Only a selected legacy UI InputField counts as typing.
            var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return sel != null && sel.GetComponent<InputField>() != null;
        }

        private void OnThrown(Slammer s, ThrowSpec spec)
        {
            if (practiceMode)
            {
                SlammerDefinition slammerDef = catalog?.GetSlammer(selectedSlammerId);
                // Simulates against _pileSeed/_pileCount, the pile last built, and at origin,
                // because ApplyFrame adds center to recorded positions.
                TurnResult result = _sim.RunTurn(_pileSeed, spec, _pileCount, Vector3.zero, _practiceComp, slammerDef);
                // Fed through the online path; EnsurePile there rebuilds only if the recording's
                // ids or body count give a different signature.
                if (result.recording != null) OnRecordingReady(result.recording, _pileSeed);
                // Fires as soon as the turn is simulated, before its playback has finished.
                PracticeThrowResult?.Invoke(result.wonCount, result.totalPogs);
                // Reduction needs both reduce mode and a selected deck; uniform deals are never
                // reduced.
                if (_practiceReduceMode && _deckBase != null && _deckBase.Length > 0) ReducePracticePile(result.wonIndices);
            }
            else
            {
                // The result comes back later through the client's RecordingReady.
                client?.SubmitThrow(spec);
            }
        }

        private void OnRecordingReady(SlamRecording rec, int seed)
        {
            // A recording needs frames and at least the slammer body, or it is ignored.
            if (rec == null || rec.frameCount <= 0 || rec.bodies == null || rec.bodies.Count == 0) return;
            // Body 0 is the slammer, so the pile holds bodies.Count - 1 pogs, built from the
            // recording's own ids so it matches what was simulated.
            EnsurePile(seed, rec.bodies.Count - 1, RecDefIds(rec));
            // Resizes and tints the slammer from body 0 before it is shown.
            ApplySlammerVisual(rec.bodies[0]);
            _rec = rec;
            _playT = 0f;
            _playing = true;
            _preview?.Hide();
            // Events are derived once per recording, and the cursor is reset so they all fire
            // again from the start.
            _events = SlamEventDeriver.Derive(rec);
            _evtIdx = 0;
            if (_fx != null)
            {
                // Null pogs stay as null slots so each index still lines up with its pog body.
                var pogTransforms = new Transform[_pogs?.Count ?? 0];
                for (int i = 0; i < pogTransforms.Length; i++)
                    pogTransforms[i] = _pogs[i] != null ? _pogs[i].transform : null;
                _fx.Begin(center, _slammerGo != null ? _slammerGo.transform : null, pogTransforms);
            }
        }

        public void Celebrate(bool win) { _fx?.Celebrate(win); }

        private void Update()
        {
            if (config == null) return;
            // During playback aim, charge, camera and preview updates are skipped entirely.
            if (_playing) { TickPlayback(); return; }
            if (practiceMode)
            {
                _canThrow = true;                                          // no turns in practice
                // After the regen delay a new seed changes the signature, so EnsurePile deals a
                // fresh pile.
                if (_regenAt > 0f && Time.time >= _regenAt) { _regenAt = 0f; _practiceSeed = Random.Range(1, int.MaxValue); }  // fresh pile
                EnsurePile(_practiceSeed, _practiceCount, _practiceDefIds);
            }
            else
            {
                bool active = client != null && client.IsActive;
                // A throw needs an active match, the player's turn, and a client that is not busy.
                bool myTurn = active && client.IsYourTurn && !client.Busy;
                _canThrow = myTurn;
                if (active) EnsurePile(client.PileSeed, client.Pile, client.PileDefIds);   // same seed + THIS match's composition → identical pile
            }
            // Aim is updated first, then spin, then charge, so the charge tick sees this frame's
            // aim.
            _aim.UpdateAim(_input.PointerPosition);
            _spin.Tick(_input, Time.deltaTime);
            _throw.TickCharge(Time.deltaTime);
            TickCamera();

            // tilt (same as sandbox)
            if (_input.AngleDownHeld) _throw.TiltDeg = Mathf.Clamp(_throw.TiltDeg - angleRate * Time.deltaTime, 0f, _throw.maxTilt);
            if (_input.AngleUpHeld) _throw.TiltDeg = Mathf.Clamp(_throw.TiltDeg + angleRate * Time.deltaTime, 0f, _throw.maxTilt);

            if (_canThrow)
            {
                // While charging, the preview follows the live power; otherwise it shows the idle
                // preview power.
                float power = _throw.IsCharging ? _throw.Power : idlePreviewPower;
                if (_preview != null && _throw.PreviewVelocity(power, out var pv0, out var pw0))
                {
                    // Preview steps through fixed-timestep motion with gravity and slammer
                    // damping, treating center.y as the ground.
                    _preview.Show(pv0, pw0, UnityEngine.Physics.gravity.y, config.slammer.linearDamping,
                                  Time.fixedDeltaTime, config.throwTuning.previewSteps, center.y);
                }
            }
            else
            {
                _preview?.Hide();
            }
        }

        /// <summary>
        /// Camera controls (mirror the sandbox):
        ///   - wheel / scroll: zoom                      | Q / E: zoom out / in by key
        ///   - orbit button or modifier + drag: orbit    | A / D: yaw left / right by key
        /// </summary>
        private void TickCamera()
        {
            if (_rig == null) return;

            // wheel / pinch zoom
            if (Mathf.Abs(_input.ScrollDelta) > 0.01f)
            {
                // Scroll is scaled by 0.1 and clamped to ±1; the zoom step grows with distance, so
                // at distance 6 the factor is max(1, 1.2) = 1.2, and a full notch changes zoom by
                // -1.2 × zoomStep.
                float norm = Mathf.Clamp(_input.ScrollDelta * 0.1f, -1f, 1f);
                _rig.AddZoom(-norm * zoomStep * Mathf.Max(1f, _rig.distance * 0.2f));
            }
            // Q/E zoom
            float zoomDir = (_input.ZoomOutHeld ? 1f : 0f) - (_input.ZoomInHeld ? 1f : 0f);
            if (zoomDir != 0f) _rig.AddZoom(zoomDir * keyZoomSpeed * Time.deltaTime);
            // A/D yaw
            float yawDir = (_input.OrbitRightHeld ? 1f : 0f) - (_input.OrbitLeftHeld ? 1f : 0f);
            if (yawDir != 0f) _rig.AddYaw(yawDir * keyYawSpeed * Time.deltaTime);
            // drag orbit (yaw + pitch)
            if (_input.OrbitHeld || _input.OrbitModifierHeld)
            {
                _rig.AddYaw(_input.PointerDelta.x * orbitSpeed);
                // Vertical pointer movement is negated before pitching.
                _rig.AddPitch(-_input.PointerDelta.y * orbitSpeed);
            }
        }

        private void TickPlayback()
        {
            _playT += Time.deltaTime;
            // Fractional frame index: 0.5 s at 60 Hz gives 30.0.
            float lf = _playT * _rec.hz;
            int last = _rec.frameCount - 1;
            int f0 = Mathf.FloorToInt(lf);
            // Posed bodies are capped at the pog count plus the slammer, so a recording with more
            // bodies never indexes past _pogs.
            int nT = Mathf.Min(_rec.bodies.Count, (_pogs?.Count ?? 0) + 1);
            if (_events != null && _fx != null)
                while (_evtIdx < _events.Count && _events[_evtIdx].time <= _playT) _fx.Fire(_events[_evtIdx++]);
            // Once the floor frame reaches the last frame, the last pose is held and playback
            // ends.
            if (f0 >= last)
            {
                ApplyFrame(last, last, 0f, nT);
                // flush any events still pending at the end of the recording
                if (_events != null && _fx != null)
                    while (_evtIdx < _events.Count) _fx.Fire(_events[_evtIdx++]);
                _playing = false;
                // In practice mode, a fresh pile is queued 1.5 s after playback ends.
                if (practiceMode) _regenAt = Time.time + 1.5f;
                return;
            }
            // Example: lf 30.25 blends frames 30 and 31 at 0.25.
            ApplyFrame(f0, f0 + 1, lf - f0, nT);
        }

        /// <summary>Pose the slammer (body 0) and pogs (bodies 1..) between two recording frames.</summary>
        private void ApplyFrame(int f0, int f1, float a, int nT)
        {
            for (int b = 0; b < nT; b++)
            {
                var bt = _rec.bodies[b];
                // Recorded positions are relative to the origin, so center is added; rotations are
                // blended with spherical interpolation.
                Vector3 p = center + Vector3.Lerp(bt.pos[f0], bt.pos[f1], a);
                Quaternion q = Quaternion.Slerp(bt.rot[f0], bt.rot[f1], a);
                // The slammer becomes visible on its first posed frame; EnsurePile hides it.
                if (b == 0) { _slammerGo.SetActive(true); _slammerGo.transform.SetPositionAndRotation(p, q); }
                else _pogs[b - 1].Body.MoveTo(p, q);
            }
        }

        // ---- build pog-based pile ----
        private void EnsurePile(int seed, int count, string[] defIds = null)
        {
            // Nothing to build for a zero or negative count, and the current pile and signature
            // are kept.
            if (count <= 0) return;
            // Composition is part of the pile's IDENTITY: same seed+count with a different mix must rebuild.
            string sig = defIds != null && defIds.Length > 0 ? seed + ":D:" + string.Join(",", defIds) : seed + ":" + count;
            // Same signature and an existing pile: nothing to rebuild.
            if (sig == _pileSig && _pogs != null) return;

            // Destroying the parent removes the old pog objects under it.
            if (_pileParent != null) Destroy(_pileParent.gameObject);
            _pileSeed = seed; _pileCount = count; _pileSig = sig;
            _pileParent = new GameObject("OnlinePile").transform;
            _pileParent.position = center;

            // Without a catalog, the ids are ignored and a uniform pile of count pogs is
            // generated.
            if (defIds != null && defIds.Length > 0 && catalog != null)
            {
                var defs = new List<PogDefinition>(defIds.Length);
                foreach (var id in defIds)
                {
                    // Unknown ids take the fallback, so the list keeps one entry per id.
                    var d = catalog.Get(id) ?? FallbackDef();
                    defs.Add(d);
                }
                _pogs = StackGenerator.Generate(config, defs, null, seed, _pileParent, center, _pogFrontMat, _pogBackMat);
            }
            else
                _pogs = StackGenerator.Generate(config, null, seed, _pileParent, center, _pogFrontMat, _pogBackMat, count);

            ApplyArt();
            // Rebuilding the pile hides the slammer until a recording poses it again.
            if (_slammerGo != null) _slammerGo.SetActive(false);   // hidden until a recording plays
            // Camera keeps targeting the current pile after each rebuild.
            if (_rig != null) _rig.target = _pileParent;
        }

        /// <summary>Last-resort comp entry (catalog miss or broken list): common, else the first
        /// entry of the pool.</summary>
        private PogDefinition FallbackDef()
        {
            var d = catalog?.Get("common");
            // If the catalog has no "common" entry, the first pog in config's pool is used.
            if (d == null && config.pogPool != null && config.pogPool.Count > 0) d = config.pogPool[0];
            return d;
        }

        private void ApplyArt()
        {
            // Without a catalog, an art cache or a pile, pogs keep their default front material.
            if (catalog == null || artCache == null || _pogs == null) return;   // placeholders stand
            foreach (var pog in _pogs)
            {
                if (pog == null || pog.Definition == null) continue;
                string hash = catalog.ArtHash(pog.Definition.id);
                if (string.IsNullOrEmpty(hash)) continue;               // placeholder stays
                // The texture may arrive after the pile was rebuilt, so the callback checks the
                // pog before applying it.
                artCache.GetTexture(hash, tex => { if (pog != null) pog.SetFrontTexture(tex); });
            }
        }

        private static string[] RecDefIds(SlamRecording rec)
        {
            // Null when the recording holds only the slammer, so EnsurePile falls back to a
            // count-based signature.
            if (rec == null || rec.bodies == null || rec.bodies.Count <= 1) return null;
            var ids = new string[rec.bodies.Count - 1];
            // Shifts by one so ids[0] is the first pog, matching the pog index used in ApplyFrame.
            for (int i = 1; i < rec.bodies.Count; i++) ids[i - 1] = rec.bodies[i].defId;
            return ids;
        }

        // ---- visuals ----
        private void EnsureCameraRig()
        {
            var main = Camera.main;
            if (main == null) return;
            _rig = main.GetComponent<CameraRig>();
            // Reuses the main camera's rig if present, otherwise adds one.
            if (_rig == null) _rig = main.gameObject.AddComponent<CameraRig>();
            // tighter framing so the pogs+slammer read on mobile; steeper pitch keeps the full pile visible
            _rig.pitch = 50f; _rig.yaw = 0f; _rig.distance = 6.0f;
            // Zoom stays within 1..7.5 and pitch within 28..85 degrees.
            _rig.minDistance = 1.0f; _rig.maxDistance = 7.5f; _rig.minPitch = 28f; _rig.maxPitch = 85f;
        }

        private void SetupLighting()
        {
            // post-processing off (restored in OnDestroy)
            var main = Camera.main;
            // Post-processing state is captured only once, so a second call cannot overwrite the
            // saved original.
            if (main != null && !_postToggled)
            {
                _camData = main.GetComponent<UniversalAdditionalCameraData>();
                if (_camData == null) _camData = main.gameObject.AddComponent<UniversalAdditionalCameraData>();
                _postWasOn = _camData.renderPostProcessing;
                _camData.renderPostProcessing = false;
                _postToggled = true;
            }
            // ambient flat, key = the scene directional, fill dim.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.6f, 0.6f, 0.6f);

            if (_keyLight == null)
            {
                // The first directional light whose name lacks "Fill" becomes the key light; a new
                // one is created if none is found.
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (l == null || l.type != LightType.Directional) continue;
                    if (l.name.Contains("Fill")) continue;
                    _keyLight = l; break;
                }
                if (_keyLight == null)
                {
                    var kg = new GameObject("PlayAreaKeyLight");
                    _keyLight = kg.AddComponent<Light>();
                    _keyLight.type = LightType.Directional;
                }
            }
            _keyLight.useColorTemperature = false;
            _keyLight.color = Color.white;
            // Key and fill intensities are fixed here, overriding whatever the scene light had.
            _keyLight.intensity = 0.35f;
            _keyLight.shadows = LightShadows.Soft;
            _keyLight.shadowStrength = 0.3f;
            _keyLight.transform.rotation = Quaternion.Euler(52f, -28f, 0f);

            if (_fillLight == null)
            {
                var fg = new GameObject("PlayAreaFillLight");
                // Fill light is parented to this object and is destroyed with it.
                fg.transform.SetParent(transform, false);
                _fillLight = fg.AddComponent<Light>();
                _fillLight.type = LightType.Directional;
            }
            _fillLight.useColorTemperature = false;
            _fillLight.color = Color.white;
            _fillLight.intensity = 0.18f;
            _fillLight.shadows = LightShadows.None;
            _fillLight.transform.rotation = Quaternion.Euler(28f, 152f, 0f);
        }

        private void CreateSlammerVisual()
        {
            _slammerGo = new GameObject("OnlineSlammer");
            _slammerGo.transform.SetParent(transform, false);
            // Built from config sizes; ApplySlammerVisual replaces the mesh with each recording's
            // sizes.
            _slammerGo.AddComponent<MeshFilter>().sharedMesh = SlammerSkin.Mesh(64, config.slammer.radius, config.slammer.thickness);
            _slammerGo.AddComponent<MeshRenderer>().sharedMaterials = _slammerMats;
            // Hidden until a recording poses it.
            _slammerGo.SetActive(false);
        }

        /// <summary>Size and tint the slammer from its recorded body track (config fallback for unset sizes).</summary>
        private void ApplySlammerVisual(BodyTrack t)
        {
            if (_slammerGo == null || t == null) return;
            // A zero or negative recorded size falls back to config.
            float radius = t.radius > 0f ? t.radius : config.slammer.radius;
            float thickness = t.thickness > 0f ? t.thickness : config.slammer.thickness;
            var mf = _slammerGo.GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = SlammerSkin.Mesh(64, radius, thickness);
            // Rim material is tinted with the body's front color.
            SlammerSkin.TintRim(_slammerRimMat, t.frontColor);
        }

        private void CreatePreview()
        {
            var go = new GameObject("OnlineTrajectory");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.material = _lineMat;
            lr.widthMultiplier = 0.05f;
            lr.numCapVertices = 2;
            lr.textureMode = LineTextureMode.Stretch;
            _preview = go.AddComponent<TrajectoryPreview>();
            var marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            marker.name = "OnlineLandingMarker";
            // Collider is removed so the marker does not take part in physics or raycasts.
            Destroy(marker.GetComponent<Collider>());
            marker.transform.localScale = Vector3.one * 0.25f;
            marker.GetComponent<MeshRenderer>().sharedMaterial = _lineMat;
            _preview.landingMarker = marker.transform;
        }

        private static Shader SafeShader(string name)
        {
            var s = Shader.Find(name);
            if (s == null)
            {
                Debug.LogWarning("[TorneRex] shader '" + name + "' not found at runtime — using fallback (stripped on this platform?)");
                // If the shader is missing, each fallback is tried in order, and null is returned
                // when none is found.
                s = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Universal Render Pipeline/Unlit");
            }
            return s;
        }

        private void CreateMaterials()
        {
            var lit = SafeShader("Universal Render Pipeline/Lit");
            var unlit = SafeShader("Universal Render Pipeline/Unlit");
            _pogFrontMat = new Material(lit);
            _pogBackMat = new Material(lit);
            // Back faces use the configured texture, or else a flat blue-grey color.
            if (config.backTexture != null) _pogBackMat.SetTexture("_BaseMap", config.backTexture);
            else _pogBackMat.SetColor("_BaseColor", new Color(0.2f, 0.3f, 0.5f));
            _slammerMats = SlammerSkin.Materials(lit, new Color(0.85f, 0.12f, 0.12f));
            // Third slammer material is the rim that TintRim recolors per recording.
            _slammerRimMat = _slammerMats[2];
            // Line material uses the unlit shader when it was found, otherwise lit.
            _lineMat = new Material(unlit != null ? unlit : lit);
            _lineMat.SetColor("_BaseColor", new Color(1f, 0.8f, 0.3f));
        }
    }
}
