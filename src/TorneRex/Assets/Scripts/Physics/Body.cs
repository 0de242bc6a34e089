/*
 * Declares the physics vocabulary gameplay code works against: a body, a world that collects
 * bodies and answers whether they have all come to rest, an actor that owns a body, an impact
 * record and a plain settings struct. A backend implements the body and world interfaces and
 * applies the settings struct to its bodies. Rest checks take their thresholds as in-parameters,
 * so one threshold struct is passed by reference to every body check.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorneRex.Physics
{
    /// <summary>
    /// Immutable record of one contact, with all fields set once by the constructor.
    /// </summary>
    public readonly struct ImpactEvent
    {
        public readonly IPhysicsBody Body;
        public readonly Collider Other;
        public readonly IPhysicsBody OtherBody;
        public readonly Vector3 Point;
        public readonly Vector3 Normal;
        public readonly Vector3 RelativeVelocity;
        public readonly Vector3 Impulse;
        public readonly int ContactCount;

        public ImpactEvent(IPhysicsBody body, Collider other, IPhysicsBody otherBody, Vector3 point, Vector3 normal, Vector3 relativeVelocity, Vector3 impulse, int contactCount)
        {
            Body = body; Other = other; OtherBody = otherBody; Point = point; Normal = normal;
            RelativeVelocity = relativeVelocity; Impulse = impulse; ContactCount = contactCount;
        }
    }

    /// <summary>A simulated rigid body as the gameplay code sees it.</summary>
    public interface IPhysicsBody
    {
        bool IsKinematic { get; set; }
        Vector3 LinearVelocity { get; set; }
        Vector3 AngularVelocity { get; set; }
        float Mass { get; set; }
        Vector3 CenterOfMass { get; set; }

        void AddForce(Vector3 force, ForceMode mode);
        void MoveTo(Vector3 position, Quaternion rotation);
        /// <summary>
        /// The thresholds go in by readonly reference, so checking many bodies does not copy the
        /// struct each time.
        /// </summary>
        bool IsResting(in Core.RestThresholds t);
        void Sleep();
        void WakeUp();
    }

    /// <summary>The set of bodies one simulation steps and watches for rest.</summary>
    public interface IPhysicsWorld
    {
        IReadOnlyList<IPhysicsBody> Bodies { get; }
        void Register(IPhysicsBody body);
        /// <summary>
        /// True only when every registered body reports rest under the same thresholds.
        /// </summary>
        bool AllResting(in Core.RestThresholds t);
    }

    /// <summary>A component that owns a body (found from a collider by the contact relay).</summary>
    public interface IPhysicsActor
    {
        IPhysicsBody Body { get; }
    }

    /// <summary>Solver-facing body settings built by the pog and slammer definitions.</summary>
    public struct BodyPhysicsConfig
    {
        public float mass;
        public Vector3 centerOfMass;
        public float linearDamping;
        public float angularDamping;
        public float maxAngularVelocity;
        /// <summary>
        /// When false, inertiaTensor is ignored, and the engine keeps the tensor it computes from
        /// the collider.
        /// </summary>
        public bool overrideInertiaTensor;
        public Vector3 inertiaTensor;
        public CollisionDetectionMode collisionDetection;
        public float maxDepenetrationVelocity;
        public int solverIterations;
        public int solverVelocityIterations;
        public float sleepThreshold;
        public bool interpolate;
        public PhysicsMaterial material;
    }
}
