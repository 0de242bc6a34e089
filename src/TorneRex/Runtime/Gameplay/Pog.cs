/*
 * Builds a pog as a disc with a fine visual mesh and a coarse convex collider, wraps its Rigidbody
 * in a PhysXBody and registers that with the world. Contact impulses arriving from the relay are
 * summed between steps. SimStep turns each step's sum into a FlipInput and asks FlipDetector for a
 * decision. The first commit of a throw pops and spins the disc, and later steps steer it
 * face-down. ResetThrowStats reopens the commit gate between throws, and gizmos draw the last
 * evaluation.
 */
using TorneRex.Data;
using TorneRex.Physics;
using UnityEngine;

namespace TorneRex.Gameplay
{
    /// <summary>
    /// One pog. Owns its <see cref="PhysXBody"/> and its owning player. Accumulates
    /// contact impulses per step, evaluates them for a flip, commits at most one flip
    /// per throw and then steers the disc towards landing flipped over.
    /// </summary>
    [RequireComponent(typeof(Rigidbody), typeof(MeshCollider), typeof(PhysicsContactRelay))]
    public sealed partial class Pog : MonoBehaviour, IPhysicsActor
    {
        private const int VisualSides = 64;  // smooth silhouette for default discs
        private const int ColliderSides = 12; // coarse physics hull

        /// <summary>
        /// Shared by every Pog, so each covering query sees at most 16 colliders, the pog's own
        /// among them.
        /// </summary>
        private static readonly Collider[] OverlapBuf = new Collider[16];

        public PogDefinition Definition { get; private set; }
        public IPhysicsBody Body => _body;
        public TorneRex.Core.PogFaceState FaceState { get; private set; } = TorneRex.Core.PogFaceState.FaceUp;
        /// <summary>
        /// Stays -1 until a caller assigns a player.
        /// </summary>
        public int OwnerPlayerId { get; set; } = -1;

        // per-throw flip telemetry
        public float LastFlipScore { get; private set; }
        public float MaxFlipScore { get; private set; }
        public float MaxThreshold { get; private set; }
        /// <summary>
        /// SimStep commits only while this is zero, so it stays at 1 until ResetThrowStats clears
        /// it.
        /// </summary>
        public int FlipCommits { get; private set; }
        public bool FlipCommitted { get; private set; }

        private PhysXBody _body;
        private MeshRenderer _renderer;
        private PhysicsContactRelay _relay;
        private FlipTuning _flip;
        private MaterialPropertyBlock _mpb;

        // per-step impulse accumulators
        private Vector3 _accImpulse;
        private Vector3 _accPointWeighted;
        private float _accImpulseSum;
        private int _accCount;
        /// <summary>
        /// Step index before which SimStep skips flip evaluation; a commit moves it forward by
        /// reKickCooldown.
        /// </summary>
        private int _cooldownUntilStep;
        /// <summary>
        /// Step at which righting stops; -1 means righting is off.
        /// </summary>
        private int _rightUntilStep = -1;
        /// <summary>
        /// Covering count captured at commit and used by BeginFlip to scale the pop.
        /// </summary>
        private int _coverAtCommit;
        /// <summary>
        /// Fallback axis when neither the decision nor the current tilt yields a usable one.
        /// </summary>
        private Vector3 _flipAxis = Vector3.right;

        // last flip evaluation, drawn as gizmos
        private bool _gizHas;
        private Vector3 _gizPoint;
        private Vector3 _gizImpulse;
        private Vector3 _gizAxis;
        private bool _gizCommit;
        private float _gizScore;
        private float _gizThreshold;

        public static Pog Create(PogDefinition def, IPhysicsWorld world, Transform parent,
                                 Material frontMat, Material backMat, FlipTuning flip)
        {
            var go = new GameObject("Pog_" + def.id);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }

            // The components are added before Pog, so RequireComponent finds them present and
            // Initialize's GetComponent calls return these configured instances.
            go.AddComponent<MeshFilter>().sharedMesh =
                DiscMesh.Get(VisualSides, def.radius, def.thickness);
            var mr = go.AddComponent<MeshRenderer>();
            // Slot 0 is the front; ApplyFrontVisual and SetFrontTexture tint only slot 0.
            mr.sharedMaterials = new[] { frontMat, backMat };
            var mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = DiscMesh.Get(ColliderSides, def.radius, def.thickness);
            // Unity needs a convex MeshCollider on a non-kinematic Rigidbody.
            mc.convex = true;
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysicsContactRelay>();

            var pog = go.AddComponent<Pog>();
            pog.Initialize(def, world, flip);
            return pog;
        }

        public void Initialize(PogDefinition def, IPhysicsWorld world, FlipTuning flip)
        {
            Definition = def;
            _flip = flip;
            var rb = GetComponent<Rigidbody>();
            var mc = GetComponent<MeshCollider>();
            _renderer = GetComponent<MeshRenderer>();
            _relay = GetComponent<PhysicsContactRelay>();

            _body = new PhysXBody(rb, mc);
            // Modifiers run after the base config in list order, so each sees the previous one's
            // changes; null entries are skipped.
            _body.Configure(def.BuildConfig());
            if (def.modifiers != null)
            {
                for (var i = 0; i < def.modifiers.Count; i++)
                {
                    def.modifiers[i]?.Apply(_body);
                }
            }

            _relay.SelfBody = _body;
            // Unsubscribing first keeps a repeated Initialize from attaching the handler twice.
            _relay.Impacted -= OnImpact;
            _relay.Impacted += OnImpact;

            // With a null world the body is configured but not registered.
            world?.Register(_body);
            ApplyFrontVisual();
        }

        /// <summary>
        /// Contact relay handler: adds the impact to this step's accumulators (net impulse vector, contact
        /// point weighted by impulse magnitude) and lets the definition's modifiers react to it.
        /// </summary>
        private void OnImpact(ImpactEvent e)
        {
            var j = e.Impulse.magnitude;
            _accImpulse += e.Impulse;
            _accPointWeighted += e.Point * j;
            _accImpulseSum += j;
            _accCount++;

            if (Definition.modifiers != null)
            {
                for (var i = 0; i < Definition.modifiers.Count; i++)
                {
                    Definition.modifiers[i]?.OnImpact(in e, _body);
                }
            }
        }

        public void SimStep(int step)
        {
            // Righting runs before the no-contact return, so it keeps steering on steps without
            // impacts.
            if (_rightUntilStep >= 0)
            {
                ApplyRighting(step);
            }

            if (_accCount == 0)
            {
                return;
            }

            if (_flip != null && _body != null && step >= _cooldownUntilStep)
            {
                // Impulse-weighted mean contact point: magnitudes 2 at x=0 and 6 at x=1 give
                // x=0.75. A near-zero sum falls back to the pog's position.
                var avgPoint = _accImpulseSum > 1e-5f
                    ? _accPointWeighted / _accImpulseSum
                    : transform.position;
                var input = new FlipInput
                {
                    impulse = _accImpulse,
                    contactPoint = avgPoint,
                    worldCenterOfMass = _body.WorldCenterOfMass,
                    up = transform.up,
                    mass = _body.Mass,
                    radius = Definition.radius,
                    baseStability = Definition.baseStability,
                    comNorm = Mathf.Clamp01(new Vector2(
                        Definition.centerOfMassOffset.x, Definition.centerOfMassOffset.z).magnitude / 0.04f),
                    coveringPogs = CountCoveringPogs(),
                };
                var d = FlipDetector.Evaluate(in input, _flip);
                LastFlipScore = d.flipScore;
                if (d.flipScore > MaxFlipScore)
                {
                    MaxFlipScore = d.flipScore;
                    // This is the threshold from the step with the highest score, not the largest
                    // threshold seen.
                    MaxThreshold = d.threshold;
                }

                _gizHas = true;
                _gizPoint = avgPoint;
                _gizImpulse = _accImpulse;
                _gizAxis = d.flipAxis;
                _gizCommit = d.commit;
                _gizScore = d.flipScore;
                _gizThreshold = d.threshold;

                // A commit decision after the first one in a throw is ignored, though scores and
                // gizmos still update once the cooldown ends.
                if (d.commit && FlipCommits == 0)
                {
                    FlipCommits++;
                    FlipCommitted = true;
                    _coverAtCommit = input.coveringPogs;
                    BeginFlip(in d, step);
                    _cooldownUntilStep = step + SecondsToSteps(_flip.reKickCooldown);
                }
            }

            // Accumulators clear even when evaluation was skipped for cooldown or missing tuning,
            // so impulses never carry into the next step.
            _accImpulse = Vector3.zero;
            _accPointWeighted = Vector3.zero;
            _accImpulseSum = 0f;
            _accCount = 0;
        }

        private void BeginFlip(in FlipDecision d, int step)
        {
            // A near-zero decision axis falls back to world right.
            _flipAxis = d.flipAxis.sqrMagnitude > 1e-6f ? d.flipAxis.normalized : Vector3.right;

            // upward pop plus sideways eject, scaled by how flat the pog lies and how many pogs cover it
            var edgeOn = Mathf.Abs(Vector3.Dot(transform.up, Vector3.up));
            var popMul = Mathf.Lerp(_flip.edgePopFloor, 1f, edgeOn)
                         * (1f + _flip.coverPopBoost * Mathf.Min(_coverAtCommit, 4));
            // Horizontal direction perpendicular to the flip axis; a vertical axis gives a zero
            // cross product, which normalizes to zero and leaves only the upward part.
            var tangent = Vector3.Cross(_flipAxis, Vector3.up).normalized;
            // Scaling by mass makes the impulse a fixed velocity change whatever the pog weighs.
            var kick = (Vector3.up * _flip.popImpulseScale + tangent * _flip.flipEjectScale)
                       * popMul * _body.Mass;
            _body.AddForce(kick, ForceMode.Impulse);
            // spin about the flip axis
            _body.AngularVelocity = _flipAxis * d.omegaFlip;
            _rightUntilStep = step + SecondsToSteps(_flip.flipMaxDuration);
        }

        private static int SecondsToSteps(float seconds)
        {
            // Rounds to the nearest fixed step, never below one: 0.3 s at 0.02 s per step gives
            // 15, and 0 s gives 1.
            return Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
        }

        /// <summary>
        /// Steers the angular velocity against the remaining tilt so the disc turns over
        /// and lands face-down, until it settles, sleeps, is within the lock angle or times out.
        /// </summary>
        private void ApplyRighting(int step)
        {
            // Righting ends on timeout, sleep, settling, or once within the lock angle, and each
            // exit switches it off by resetting the end step to -1.
            if (_body == null || step >= _rightUntilStep || _body.IsSleeping)
            {
                _rightUntilStep = -1;
                return;
            }

            // Settled means speed under about 0.89 m/s (square root of 0.8) and spin under 1
            // rad/s.
            var settled = _body.LinearVelocity.sqrMagnitude < 0.8f
                          && _body.AngularVelocity.sqrMagnitude < 1f;
            if (settled)
            {
                _rightUntilStep = -1;
                return;
            }

            var up = transform.up;
            // Tilt is 0° when face-down and 180° when face-up.
            var tilt = Vector3.Angle(up, Vector3.down);
            if (tilt <= _flip.flipLockAngleDeg)
            {
                _rightUntilStep = -1;
                return;
            }

            // This axis turns the up vector toward world down. When up is exactly vertical the
            // cross product vanishes and the stored flip axis is used.
            var axis = Vector3.Cross(up, Vector3.down);
            axis = axis.sqrMagnitude > 1e-4f ? axis.normalized : _flipAxis;
            // Full turn speed at 90° of tilt or more; at 45° it is half.
            var speed = _flip.flipTurnSpeed * Mathf.Clamp01(tilt / 90f);
            // Blending 30% per step eases the spin toward the target instead of snapping to it.
            _body.AngularVelocity = Vector3.Lerp(_body.AngularVelocity, axis * speed, 0.3f);
        }

        private int CountCoveringPogs()
        {
            var scene = gameObject.scene.GetPhysicsScene();
            // The sphere sits one thickness above the pog with 0.9 of its radius. A hit counts
            // only if it belongs to another Pog whose origin is above this one by more than 0.4
            // thickness.
            var center = transform.position + Vector3.up * Definition.thickness;
            var n = scene.OverlapSphere(center, Definition.radius * 0.9f, OverlapBuf, ~0, QueryTriggerInteraction.UseGlobal);
            var count = 0;
            var selfY = transform.position.y + Definition.thickness * 0.4f;
            for (var i = 0; i < n; i++)
            {
                var other = OverlapBuf[i].GetComponentInParent<Pog>();
                if (other != null && other != this && other.transform.position.y > selfY)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>Reset per-throw telemetry.</summary>
        public void ResetThrowStats()
        {
            // Clearing FlipCommits lets the next throw commit again; FaceState is left as it was.
            FlipCommits = 0;
            FlipCommitted = false;
            _rightUntilStep = -1;
            _cooldownUntilStep = 0;
            MaxFlipScore = 0f;
            MaxThreshold = 0f;
            LastFlipScore = 0f;
            _gizHas = false;
            _accImpulse = Vector3.zero;
            _accPointWeighted = Vector3.zero;
            _accImpulseSum = 0f;
            _accCount = 0;
        }

        public TorneRex.Core.PogFaceState RefreshFaceState(float deadzone)
        {
            var dot = Vector3.Dot(transform.up, Vector3.up);
            // With deadzone 0.5 the result is FaceUp under 60° from vertical, FaceDown beyond
            // 120°, and Side in between.
            FaceState = dot > deadzone
                ? TorneRex.Core.PogFaceState.FaceUp
                : dot < -deadzone
                    ? TorneRex.Core.PogFaceState.FaceDown
                    : TorneRex.Core.PogFaceState.Side;
            return FaceState;
        }

        private void ApplyFrontVisual()
        {
            if (_renderer == null || Definition == null)
            {
                return;
            }

            if (_mpb == null)
            {
                _mpb = new MaterialPropertyBlock();
            }

            // Reading the current block first keeps other properties already set on slot 0.
            _renderer.GetPropertyBlock(_mpb, 0);
            if (Definition.frontTexture != null)
            {
                _mpb.SetTexture("_BaseMap", Definition.frontTexture);
                _mpb.SetColor("_BaseColor", Color.white);
            }
            else
            {
                // Without a front texture only the color is set, so the material's own base map
                // stays.
                _mpb.SetColor("_BaseColor", Definition.faceUpColor);
            }

            _renderer.SetPropertyBlock(_mpb, 0);
        }

        /// <summary>Runtime front face texture, tinted white.</summary>
        public void SetFrontTexture(Texture2D tex)
        {
            if (_renderer == null)
            {
                return;
            }

            if (_mpb == null)
            {
                _mpb = new MaterialPropertyBlock();
            }

            _renderer.GetPropertyBlock(_mpb, 0);
            if (tex != null)
            {
                _mpb.SetTexture("_BaseMap", tex);
                _mpb.SetColor("_BaseColor", Color.white);
            }
            else if (Definition != null)
            {
                // A null texture goes back to plain white tinted by the definition color; with no
                // definition either, the block is written back unchanged.
                _mpb.SetTexture("_BaseMap", Texture2D.whiteTexture);
                _mpb.SetColor("_BaseColor", Definition.faceUpColor);
            }

            _renderer.SetPropertyBlock(_mpb, 0);
        }

        private void OnDrawGizmos()
        {
            if (_body == null || Definition == null)
            {
                return;
            }

            // face-state normal
            Gizmos.color = FaceState == TorneRex.Core.PogFaceState.FaceUp
                ? Color.green
                : FaceState == TorneRex.Core.PogFaceState.FaceDown
                    ? Color.red
                    : Color.yellow;
            Gizmos.DrawLine(transform.position, transform.position + transform.up * Definition.radius);

            // center of mass
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(_body.WorldCenterOfMass, 0.04f);

            if (_gizHas)
            {
                // contact point glows on a commit
                Gizmos.color = _gizCommit
                    ? Color.green
                    : _gizScore > _gizThreshold * 0.6f ? Color.yellow : Color.gray;
                Gizmos.DrawSphere(_gizPoint, 0.03f);
                if (_gizImpulse.sqrMagnitude > 1e-6f)
                {
                    Gizmos.DrawLine(_gizPoint, _gizPoint + _gizImpulse.normalized * 0.4f);
                }

                Gizmos.color = Color.magenta;
                Gizmos.DrawLine(_body.WorldCenterOfMass, _body.WorldCenterOfMass + _gizAxis * 0.3f);
            }
        }
    }
}
