// Engine stand-in (Unity): Rigidbody over a Jitter2 body (created at the next physics step, then followed).
using Jitter2.Dynamics;
using Jitter2.LinearMath;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Rigidbody also has constraints, freezeRotation, detectCollisions, MovePosition,
    /// MoveRotation, AddRelativeForce, AddExplosionForce and GetPointVelocity; this stub has none
    /// of them.
    /// </summary>
    public class Rigidbody : Component
    {
        internal PhysBody body;
        internal bool wakeRequested;   // Jitter2 wakes it at the next step; it counts as awake already
        internal Vector3 pendingForce, pendingTorque, pendingAngular;   // Force/Acceleration modes: acceleration, torque, angular acceleration for the next step

        float _mass = 1f;
        Vector3 _centerOfMass, _inertiaTensor = Vector3.one;
        Quaternion _inertiaRotation = Quaternion.identity;
        bool _comSet, _inertiaSet, _kinematic, _useGravity = true;
        float _sleepThreshold = 0.005f;
        CollisionDetectionMode _cdm;
        Vector3 _linVel, _angVel;

        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = Physics.defaultMaxAngularSpeed;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public RigidbodyInterpolation interpolation { get; set; }
        public int solverIterations { get; set; } = Physics.defaultSolverIterations;
        public int solverVelocityIterations { get; set; } = Physics.defaultSolverVelocityIterations;

        internal override void OnStandInAttached() => PhysicsRegistry.Add(this);
        internal override void OnStandInDestroyed() => PhysicsRegistry.Remove(this);

        RigidBody J => body?.j;
        bool Dynamic => J != null && !_kinematic;

        public float mass
        {
            get => _mass;
            set { _mass = System.Math.Max(value, 1e-7f); body?.Invalidate(); }
        }

        public Vector3 centerOfMass
        {
            // When never set, this reads as zero until the Jitter2 body exists, whereas Unity
            // computes the centre of mass from the attached colliders.
            get => _comSet || body == null ? _centerOfMass : body.com;
            set { _centerOfMass = value; _comSet = true; body?.Invalidate(); }
        }

        public Vector3 inertiaTensor
        {
            // This getter always returns the stored value, (1, 1, 1) unless set, even once the
            // Jitter2 body exists; in Unity an unset inertia tensor is computed from the attached
            // colliders and mass.
            get => _inertiaTensor;
            set { _inertiaTensor = value; _inertiaSet = true; body?.Invalidate(); }
        }

        public Quaternion inertiaTensorRotation
        {
            get => _inertiaRotation;
            set { _inertiaRotation = value; body?.Invalidate(); }
        }

        internal bool HasCenterOfMass => _comSet;
        internal bool HasInertia => _inertiaSet;

        public bool isKinematic
        {
            get => _kinematic;
            set
            {
                if (_kinematic == value) return;
                if (value) { _linVel = linearVelocity; _angVel = angularVelocity; }
                _kinematic = value;
                if (J != null)
                {
                    J.MotionType = value ? MotionType.Kinematic : MotionType.Dynamic;
                    if (value) { J.Velocity = JVector.Zero; J.AngularVelocity = JVector.Zero; }
                    else { J.Velocity = PhysConv.J(_linVel); J.AngularVelocity = PhysConv.J(_angVel); Wake(); }
                }
            }
        }

        public bool useGravity
        {
            get => _useGravity;
            set { _useGravity = value; if (J != null) J.AffectedByGravity = value; }
        }

        public CollisionDetectionMode collisionDetectionMode
        {
            get => _cdm;
            set { _cdm = value; if (J != null) J.EnableCcd = value != CollisionDetectionMode.Discrete; }
        }

        public float sleepThreshold
        {
            get => _sleepThreshold;
            set { _sleepThreshold = System.Math.Max(0f, value); body?.ApplySleepThreshold(); }
        }

        public Vector3 linearVelocity
        {
            get => Dynamic ? PhysConv.U(J.Velocity) : _linVel;
            set
            {
                _linVel = value;
                if (Dynamic) { J.Velocity = PhysConv.J(value); if (value.sqrMagnitude > 0f) Wake(); }
            }
        }

        public Vector3 angularVelocity
        {
            get => Dynamic ? PhysConv.U(J.AngularVelocity) : _angVel;
            set
            {
                if (value.sqrMagnitude > maxAngularVelocity * maxAngularVelocity) value = value.normalized * maxAngularVelocity;
                _angVel = value;
                if (Dynamic) { J.AngularVelocity = PhysConv.J(value); if (value.sqrMagnitude > 0f) Wake(); }
            }
        }

        public Vector3 position
        {
            get => body != null ? body.BodyPosition : transform.position;
            set
            {
                if (body != null) body.Teleport(value, rotation);
                else transform.position = value;
            }
        }

        public Quaternion rotation
        {
            get => body != null ? PhysConv.U(J.Orientation) : transform.rotation;
            set
            {
                if (body != null) body.Teleport(position, value);
                else transform.rotation = value;
            }
        }

        public Vector3 worldCenterOfMass => body != null ? PhysConv.U(J.Position) : transform.position + transform.rotation * _centerOfMass;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (_kinematic) return;
            switch (mode)
            {
                case ForceMode.Force: pendingForce += force / _mass; break;
                case ForceMode.Acceleration: pendingForce += force; break;
                case ForceMode.Impulse: linearVelocity += force / _mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
            Wake();
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (_kinematic) return;
            switch (mode)
            {
                case ForceMode.Force: pendingTorque += torque; break;
                case ForceMode.Acceleration: pendingAngular += torque; break;
                case ForceMode.Impulse: angularVelocity += InverseInertiaTimes(torque); break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
            Wake();
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            var r = position - worldCenterOfMass;
            var t = Vector3.Cross(r, force);
            // A torque of the same mode: for the mass-normalised modes the force is per unit mass.
            if (mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange) t *= _mass;
            AddTorque(t, mode == ForceMode.Acceleration ? ForceMode.Force : mode == ForceMode.VelocityChange ? ForceMode.Impulse : mode);
        }

        // Jitter2 sleeps whole islands: the bodies touching this one sleep with it (a hit or force wakes them).
        public void Sleep()
        {
            pendingForce = pendingTorque = pendingAngular = Vector3.zero;
            if (J != null && J.Island != null) body.world.J.ForceSleepIsland(J.Island);
        }

        public void WakeUp() => Wake();

        public bool IsSleeping() => J != null && !J.IsActive && !wakeRequested;

        void Wake()
        {
            if (J == null) return;
            wakeRequested = true;
            J.SetActivationState(true);
        }

        // Angular velocity change for a torque impulse: world inverse inertia times the torque.
        internal Vector3 InverseInertiaTimes(Vector3 torque)
        {
            if (J == null)
            {
                var q = transform.rotation * _inertiaRotation;
                var l = Quaternion.Inverse(q) * torque;
                l = new Vector3(Div(l.x, _inertiaTensor.x), Div(l.y, _inertiaTensor.y), Div(l.z, _inertiaTensor.z));
                return q * l;
            }
            var o = J.Orientation;
            var t = PhysConv.J(torque);
            var local = JVector.ConjugatedTransform(t, o);
            var inv = J.InverseInertia;
            local = JVector.Transform(local, inv);
            return PhysConv.U(JVector.Transform(local, o));
        }

        static float Div(float a, float b) => b > 0f ? a / b : 0f;

        // Stored velocities, used while there is no dynamic Jitter2 body.
        internal Vector3 StoredLinearVelocity => _linVel;
        internal Vector3 StoredAngularVelocity => _angVel;
        internal void StoreVelocities(Vector3 lin, Vector3 ang) { _linVel = lin; _angVel = ang; }
    }
}
