using System;
using TorneRex.Core;
using TorneRex.Data;
using TorneRex.Physics;
using UnityEngine;

namespace TorneRex.Gameplay
{
    /// <summary>Oscillating power meter + trajectory launch. Press to start charging, then release locks the power
    /// (0..1) and throws; a release shorter than <see cref="minChargeTime"/> is ignored. The launch is built around
    /// the LIVE aim point, so the trajectory tracks the aim while charging and locks to the last point on release.
    /// It builds the slammer and launches it. Subscribe to <see cref="Thrown"/> BEFORE calling ForceThrow (it is
    /// invoked during the call).</summary>
    public sealed class ThrowController : MonoBehaviour
    {
        public GameConfig config;
        public AimController aim;            // aim point + back vector (shared by preview and launch)
        public SpinInput spin;

        public float chargeRate = 1.2f;
        [Tooltip("Oscillating power meter speed: a full 0->1 sweep takes 1/this seconds; it ping-pongs 0<->1 while charging.")]
        public float chargeOscillateSpeed = 1.3f;
        [Tooltip("A press+release shorter than this is treated as a stray click (e.g. focusing the window), NOT a throw.")]
        public float minChargeTime = 0.15f;
        /// <summary>The rest point the slammer is parked at, and the launch point used before the preview
        /// computes one.</summary>
        public Vector3 LaunchPoint;
        /// <summary>
        /// Passed to ComputeSlam, which clamps it to [0, 60]°.
        /// </summary>
        public float AngleDeg = 12f;         // aim angle from straight DOWN (0 = vertical)
        public float minAngle;
        public float maxAngle = 45f;
        public float maxTilt = 60f;
        public float TiltDeg;               // optional; default 0
        [Tooltip("False for the online client: build the ThrowSpec + fire Thrown, but DON'T launch a local-physics slammer (the server is authoritative; the result comes back as a recording).")]
        public bool launchLocally = true;

        public float Power { get; private set; }
        public bool IsCharging { get; private set; }
        public TorneRex.Core.ThrowSpec LastThrow { get; private set; }
        public Slammer Slammer => _slammer;

        /// <summary>Fires when a slam is RELEASED (a ThrowSpec is built). ForceThrow also fires it.</summary>
        public Action<Slammer, TorneRex.Core.ThrowSpec> Thrown;

        Slammer _slammer;
        IPhysicsWorld _world;
        Material _slammerMat;
        int _seed;
        float _chargeTime; // seconds since the press — drives the ping-pong power

        /// <summary>Late-binds the physics world + launch material + deterministic seed.</summary>
        public void Setup(IPhysicsWorld world, Material slammerMat, int seed)
        {
            // Must run before the first local launch, since the slammer is created with _world on
            // first use.
            _world = world;
            _slammerMat = slammerMat;
            _seed = seed;
        }

        /// <summary>Re-registers the (still-alive) slammer with a NEW world.</summary>
        public void ReRegister(IPhysicsWorld world)
        {
            // Does nothing until a slammer exists; the first local Launch creates it.
            if (_slammer != null && world != null) world.Register(_slammer.Body);
        }

        /// <summary>Freezes + returns the held slammer to the launch point.</summary>
        public void ParkSlammer()
        {
            if (_slammer == null) return;
            _slammer.Body.LinearVelocity = Vector3.zero;
            _slammer.Body.AngularVelocity = Vector3.zero;
            _slammer.Body.IsKinematic = true;
            // Placed with identity rotation, dropping any tilt from the last throw.
            _slammer.Body.MoveTo(LaunchPoint, Quaternion.identity);
        }

        /// <summary>Starts charging power from 0. Release cancels (no throw) if it wasn't a deliberate charge.</summary>
        public void BeginCharge()
        {
            IsCharging = true;
            Power = 0f;
            _chargeTime = 0f;
        }

        /// <summary>Advances the OSCILLATING power meter (ping-pong 0<->1).</summary>
        public void TickCharge(float dt)
        {
            if (!IsCharging) return;
            _chargeTime += dt;
            // Example at 1.3: power peaks at 1 after about 0.77 s and is back at 0 after about
            // 1.54 s.
            Power = Mathf.PingPong(_chargeTime * chargeOscillateSpeed, 1f);
        }

        /// <summary>Stops charging without throwing.</summary>
        public void CancelCharge()
        {
            IsCharging = false;
        }

        /// <summary>Throws/slams with whatever power is currently accumulated and fires <see cref="Thrown"/>.</summary>
        public void Release()
        {
            if (!IsCharging) return;
            IsCharging = false;
            // IsCharging is already cleared, so a too-short press ends the charge with no throw
            // and no event.
            if (_chargeTime < minChargeTime) return; // a quick press+nothing is a focus-click, not a throw
            TorneRex.Core.ThrowSpec spec = BuildSpec(Power);
            // LastThrow is set before Thrown fires, so handlers can read it. With launchLocally
            // false no slammer is built here, so handlers may get null.
            if (launchLocally) Launch(spec);
            LastThrow = spec;
            Thrown?.Invoke(_slammer, spec);
        }

        // ---- Harness-driving API ----

        /// <summary>Throws immediately at a fixed <paramref name="power"/> (0..1), ignoring the meter. Subscribe
        /// <see cref="Thrown"/> BEFORE calling. Fires Thrown/sets LastThrow like a release.</summary>
        public void ForceThrow(float power)
        {
            IsCharging = false;
            // Clamped here because the meter's PingPong, which keeps Release's power in 0..1, is
            // bypassed.
            TorneRex.Core.ThrowSpec spec = BuildSpec(Mathf.Clamp01(power));
            if (launchLocally) Launch(spec);
            LastThrow = spec;
            Thrown?.Invoke(_slammer, spec);
        }

        /// <summary>Pure preview math for HARNESS bot aiming: the launch point + velocity for a throw at
        /// <paramref name="power"/> (0..1) against the CURRENT aim point, ignoring charge state — calling
        /// this does not start a charge and fires no event. Returns false if the launch path isn't live.</summary>
        public bool PreviewVelocity(float power, out Vector3 launchPoint, out Vector3 velocity)
        {
            launchPoint = Vector3.zero;
            velocity = Vector3.zero;
            if (config == null || config.throwTuning == null || aim == null) return false;
            Vector3 back = Vector3.back;
            // The back vector runs from the aim toward the camera, so the launch point sits on the
            // camera's side of the aim; with no camera it stays world back.
            if (aim.cam != null) back = aim.cam.transform.position - aim.AimPoint;
            ThrowMath.ComputeSlam(aim.AimPoint, AngleDeg, power, config.throwTuning, back,
                out launchPoint, out velocity);
            return true;
        }

        /// <summary>Builds the <see cref="TorneRex.Core.ThrowSpec"/> from the LIVE aim point (+ back vector) and the current
        /// aim/spin state.</summary>
        TorneRex.Core.ThrowSpec BuildSpec(float power)
        {
            // Single source of truth: preview geometry/direction and shot velocity use the same launch state.
            Vector3 lp = LaunchPoint;
            Vector3 vel = Vector3.down;
            // If the preview can't run, this falls back to LaunchPoint and straight down, which
            // has no horizontal part, so aimDir becomes world forward.
            if (PreviewVelocity(power, out var plp, out var pvel)) { lp = plp; vel = pvel; }

            // aimDir is the horizontal part of the slam velocity, pointing from the camera side
            // toward the aim; ResolveLaunchVelocity rebuilds the same direction from it and
            // AngleDeg.
            var dir = new Vector3(vel.x, 0f, vel.z);
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            return new TorneRex.Core.ThrowSpec
            {
                launchPoint = lp,
                aimDir = dir,
                power = power,
                launchAngleDeg = AngleDeg,
                clickOffset = spin != null ? spin.ClickOffset : Vector2.zero,
                curlInput = spin != null ? spin.CurlInput : 0f,
                spinIsHorizontal = spin != null && spin.SpinIsHorizontal,
                slammerTiltDeg = TiltDeg,
                rngSeed = _seed,
            };
        }

        /// <summary>Builds (first use) and slams the slammer from the spec.</summary>
        void Launch(TorneRex.Core.ThrowSpec spec)
        {
            // Returns without launching when the config or slammer definition is missing; Thrown
            // still fires in the caller afterwards.
            if (config == null || config.slammer == null) return;
            // Created once, parented under this transform, and reused for every later throw.
            if (_slammer == null)
                _slammer = Slammer.Create(config.slammer, _world, transform, _slammerMat);

            Vector3 vel = ThrowMath.ResolveLaunchVelocity(spec, config.throwTuning);
            // Reset before Launch so the new velocity and spin start from the spec's point and
            // tilt, not from where the last throw ended.
            _slammer.ResetTo(spec.launchPoint, ThrowMath.LaunchRotation(spec));
            _slammer.Launch(vel, ThrowMath.ComputeSpin(spec, vel, config.spinTuning, config.slammer));
        }
    }
}
