/*
 * Wraps a Unity Rigidbody and its collider as an IPhysicsBody and keeps a list of such bodies as
 * an IPhysicsWorld. Configure copies a BodyPhysicsConfig onto the rigidbody and collider. A body
 * counts as resting when the engine has it asleep or when both squared speeds fall below the
 * thresholds, and the world reports rest only when every registered body does. The world's Gravity
 * property reads and writes the engine's single global value, so it is shared by all worlds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorneRex.Physics
{
    /// <summary>PhysX 5 backend: a Unity Rigidbody exposed through <see cref="IPhysicsBody"/>.</summary>
    public sealed class PhysXBody : IPhysicsBody
    {
        readonly Rigidbody _rb;
        readonly Collider _col;
        readonly Transform _tr;

        public PhysXBody(Rigidbody rb, Collider col)
        {
            _rb = rb;
            _col = col;
            _tr = rb.transform;
        }

        public Rigidbody Rigidbody => _rb;
        public Collider Collider => _col;
        public Transform Transform => _tr;

        /// <summary>
        /// Derived from the Rigidbody's hash code, so two wrappers around one Rigidbody report the
        /// same Id.
        /// </summary>
        public int Id => _rb.GetHashCode();
        public Vector3 Position => _rb.position;
        public Quaternion Rotation => _rb.rotation;
        public Vector3 Up => _tr.up;
        public Vector3 WorldCenterOfMass => _rb.worldCenterOfMass;

        public Vector3 LinearVelocity { get => _rb.linearVelocity; set => _rb.linearVelocity = value; }
        public Vector3 AngularVelocity { get => _rb.angularVelocity; set => _rb.angularVelocity = value; }

        public float Mass { get => _rb.mass; set => _rb.mass = value; }
        public Vector3 CenterOfMass { get => _rb.centerOfMass; set => _rb.centerOfMass = value; }
        public bool IsKinematic { get => _rb.isKinematic; set => _rb.isKinematic = value; }
        public bool IsSleeping => _rb.IsSleeping();

        public void Configure(in BodyPhysicsConfig cfg)
        {
            _rb.mass = cfg.mass;
            _rb.centerOfMass = cfg.centerOfMass;
            _rb.linearDamping = cfg.linearDamping;
            _rb.angularDamping = cfg.angularDamping;
            _rb.maxAngularVelocity = cfg.maxAngularVelocity;
            _rb.collisionDetectionMode = cfg.collisionDetection;
            _rb.maxDepenetrationVelocity = cfg.maxDepenetrationVelocity;
            _rb.solverIterations = cfg.solverIterations;
            _rb.solverVelocityIterations = cfg.solverVelocityIterations;
            _rb.sleepThreshold = cfg.sleepThreshold;
            _rb.interpolation = cfg.interpolate ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;

            // Material assignment is skipped when either the material or the collider is null,
            // leaving the collider's current material.
            if (cfg.material != null && _col != null) _col.sharedMaterial = cfg.material;
            // The rotation is reset to identity so the given tensor lines up with the body's local
            // axes.
            if (cfg.overrideInertiaTensor)
            {
                _rb.inertiaTensor = cfg.inertiaTensor;
                _rb.inertiaTensorRotation = Quaternion.identity;
            }
        }

        public void ApplyMaterial(PhysicsMaterial material)
        {
            if (_col != null) _col.sharedMaterial = material;
        }

        public void AddForce(Vector3 force, ForceMode mode) => _rb.AddForce(force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode) => _rb.AddTorque(torque, mode);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => _rb.AddForceAtPosition(force, position, mode);

        /// <summary>
        /// Kinematic is cleared and the body woken before velocities are set, so the launch acts on
        /// a dynamic, awake body.
        /// </summary>
        public void LaunchWithSpin(Vector3 velocity, Vector3 angularVelocity)
        {
            _rb.isKinematic = false;
            _rb.WakeUp();
            _rb.linearVelocity = velocity;
            _rb.angularVelocity = angularVelocity;
        }

        /// <summary>
        /// Sets both the rigidbody pose and the transform, so the two agree immediately rather than
        /// at the next sync.
        /// </summary>
        public void MoveTo(Vector3 position, Quaternion rotation)
        {
            _rb.position = position;
            _rb.rotation = rotation;
            _tr.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// A sleeping body counts as resting. Otherwise both squared speeds must be strictly below
        /// their epsilons; for example, a linearSqrEpsilon of 0.01 means a speed under 0.1.
        /// </summary>
        public bool IsResting(in Core.RestThresholds t)
        {
            if (_rb.IsSleeping()) return true;
            return _rb.linearVelocity.sqrMagnitude < t.linearSqrEpsilon && _rb.angularVelocity.sqrMagnitude < t.angularSqrEpsilon;
        }

        public void Sleep() => _rb.Sleep();
        public void WakeUp() => _rb.WakeUp();
    }

    /// <summary>PhysX 5 scene as an <see cref="IPhysicsWorld"/>.</summary>
    public sealed class PhysXWorld : IPhysicsWorld
    {
        /// <summary>
        /// Ordered list of registered bodies; 64 is only the initial capacity.
        /// </summary>
        readonly List<IPhysicsBody> _bodies = new List<IPhysicsBody>(64);

        /// <summary>
        /// Writes the engine-wide gravity, not a value held by this world.
        /// </summary>
        public Vector3 Gravity { get => UnityEngine.Physics.gravity; set => UnityEngine.Physics.gravity = value; }
        public IReadOnlyList<IPhysicsBody> Bodies => _bodies;

        /// <summary>
        /// Null and already-registered bodies are ignored. The Contains check is linear in the
        /// number of bodies.
        /// </summary>
        public void Register(IPhysicsBody body) { if (body != null && !_bodies.Contains(body)) _bodies.Add(body); }
        /// <summary>
        /// Removing a body that was never registered does nothing.
        /// </summary>
        public void Unregister(IPhysicsBody body) => _bodies.Remove(body);

        /// <summary>
        /// Stops at the first body that is not resting. An empty world counts as resting.
        /// </summary>
        public bool AllResting(in Core.RestThresholds t)
        {
            for (int i = 0; i < _bodies.Count; i++) if (!_bodies[i].IsResting(t)) return false;
            return true;
        }
    }
}
