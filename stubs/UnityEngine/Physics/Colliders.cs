// Engine stand-in (Unity): Collider, BoxCollider, SphereCollider and MeshCollider (shapes for the Jitter2 bodies).
using System.Collections.Generic;
using Jitter2.Collision.Shapes;
using Jitter2.LinearMath;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        static int s_NextId;
        internal readonly int id = ++s_NextId;
        internal int version;
        internal PhysBody staticBody;   // set while this collider is a static body of its own
        internal PhysBody owner;        // the body this collider's shape belongs to
        bool _enabled = true;
        PhysicsMaterial _material;

        public bool enabled { get => _enabled; set => _enabled = value; }

        public PhysicsMaterial sharedMaterial
        {
            get => _material;
            set { _material = value; owner?.MaterialsChanged(); }
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal override void OnStandInAttached() => PhysicsRegistry.Add(this);
        internal override void OnStandInDestroyed() => PhysicsRegistry.Remove(this);

        internal virtual int ShapeVersion => version;

        // The collider's geometry as a Jitter2 shape in a frame given by (pos, rot) relative to the body, scaled by scale.
        internal virtual RigidBodyShape BuildShape(Vector3 pos, Quaternion rot, Vector3 scale) => null;

        internal static RigidBodyShape Place(RigidBodyShape s, Vector3 pos, Quaternion rot) =>
            new TransformedShape(s, PhysConv.J(pos), JMatrix.CreateFromQuaternion(PhysConv.J(rot)));
    }

    public class BoxCollider : Collider
    {
        Vector3 _size = Vector3.one, _center;
        public Vector3 size { get => _size; set { _size = value; version++; } }
        public Vector3 center { get => _center; set { _center = value; version++; } }

        internal override RigidBodyShape BuildShape(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            var s = Vector3.Scale(_size, scale);
            var box = new BoxShape(System.Math.Max(System.Math.Abs(s.x), 1e-4f), System.Math.Max(System.Math.Abs(s.y), 1e-4f), System.Math.Max(System.Math.Abs(s.z), 1e-4f));
            return Place(box, pos + rot * Vector3.Scale(_center, scale), rot);
        }
    }

    public class SphereCollider : Collider
    {
        float _radius = 0.5f;
        Vector3 _center;
        public float radius { get => _radius; set { _radius = value; version++; } }
        public Vector3 center { get => _center; set { _center = value; version++; } }

        internal override RigidBodyShape BuildShape(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            float k = System.Math.Max(System.Math.Abs(scale.x), System.Math.Max(System.Math.Abs(scale.y), System.Math.Abs(scale.z)));
            return Place(new SphereShape(System.Math.Max(_radius * k, 1e-4f)), pos + rot * Vector3.Scale(_center, scale), rot);
        }
    }

    public class MeshCollider : Collider
    {
        Mesh _mesh;
        bool _convex;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; version++; } }
        public bool convex { get => _convex; set { _convex = value; version++; } }

        internal override int ShapeVersion => version * 7919 + (_mesh != null ? _mesh.version : 0);

        // Convex hull of the vertices (a non-convex mesh is treated as its hull too).
        internal override RigidBodyShape BuildShape(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            // The convex flag is never read: either way the shape is the hull of the distinct
            // vertices, while Unity collides a non-convex MeshCollider with its triangles; fewer
            // than four vertices, or points Jitter2 cannot make a hull from, leave no shape at
            // all.
            if (_mesh == null || _mesh.RawVertices.Length < 4) return null;
            var seen = new HashSet<Vector3>();
            var pts = new List<JVector>();
            foreach (var v in _mesh.RawVertices)
                if (seen.Add(v)) pts.Add(PhysConv.J(pos + rot * Vector3.Scale(v, scale)));
            try { return new PointCloudShape(pts); }
            catch (System.Exception) { return null; }
        }
    }
}
