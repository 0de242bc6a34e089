// Engine stand-in (Unity): physics enums, PhysicsMaterial, RaycastHit, ContactPoint and Collision.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    /// <summary>
    /// Unity's enum also has Extrapolate = 2, which this stub lacks.
    /// </summary>
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }
    public enum SimulationMode { FixedUpdate = 0, Update = 1, Script = 2 }
    /// <summary>
    /// Unity's enum also has Collide = 2; this stub has only UseGlobal and Ignore.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }

        // Unity picks the combine mode of higher priority: Average < Minimum < Multiply < Maximum.
        internal static float Combine(float a, PhysicsMaterialCombine ma, float b, PhysicsMaterialCombine mb)
        {
            var m = Priority(ma) >= Priority(mb) ? ma : mb;
            switch (m)
            {
                case PhysicsMaterialCombine.Multiply: return a * b;
                case PhysicsMaterialCombine.Minimum: return System.Math.Min(a, b);
                case PhysicsMaterialCombine.Maximum: return System.Math.Max(a, b);
                default: return (a + b) * 0.5f;
            }
        }

        static int Priority(PhysicsMaterialCombine m) => m switch
        {
            PhysicsMaterialCombine.Minimum => 1,
            PhysicsMaterialCombine.Multiply => 2,
            PhysicsMaterialCombine.Maximum => 3,
            _ => 0,
        };
    }

    /// <summary>
    /// Unity's RaycastHit also exposes transform, rigidbody, triangleIndex and textureCoord; this
    /// stub has only point, normal, distance and collider.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Vector3 m_RelativeVelocity, m_Impulse;
        internal List<ContactPoint> m_Contacts = new List<ContactPoint>(4);

        public Collider collider => m_Collider;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public Vector3 impulse => m_Impulse;
        public int contactCount => m_Contacts.Count;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}
