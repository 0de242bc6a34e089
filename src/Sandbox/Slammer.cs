/*
 * Builds and drives the thrown slammer. Create assembles a GameObject with a lathed visual mesh, a
 * separate 16-sided convex collider, a Rigidbody and a contact relay, then adds this component.
 * Initialize wraps the rigidbody and collider in a PhysXBody, configures it from the definition,
 * links the relay and registers the body with the world. ResetTo and Launch act only through that
 * body wrapper.
 */
using UnityEngine;
using TorneRex.Core;
using TorneRex.Data;
using TorneRex.Physics;

namespace TorneRex.Gameplay
{
    /// <summary>
    /// Player slammer — a single rigidbody thrown by the controller code. It exposes a launch
    /// velocity + angular velocity (set at throw time by ThrowController).
    /// </summary>
    [RequireComponent(typeof(Rigidbody), typeof(MeshCollider), typeof(TorneRex.Physics.PhysicsContactRelay))]
    public sealed class Slammer : MonoBehaviour, IPhysicsActor
    {
        public SlammerDefinition Definition { get; private set; }
        public TorneRex.Physics.IPhysicsBody Body => _body;
        public TorneRex.Physics.PhysicsContactRelay Relay => _relay;

        private PhysXBody _body;
        private TorneRex.Physics.PhysicsContactRelay _relay;

        public static Slammer Create(SlammerDefinition def, TorneRex.Physics.IPhysicsWorld world, Transform parent, Material sharedMat)
        {
            GameObject go = new GameObject("Slammer");
            if (parent != null) go.transform.SetParent(parent, false);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = SlammerSkin.Mesh(64, def.radius, def.thickness);   // lathed disc profile

            Color rimColor = sharedMat != null && sharedMat.HasProperty("_BaseColor") ? sharedMat.GetColor("_BaseColor") : Color.gray;
            Shader lit = sharedMat != null ? sharedMat.shader : Shader.Find("Universal Render Pipeline/Lit");
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = SlammerSkin.Materials(lit, rimColor);          // face from Resources, rim tintable

            MeshCollider mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = DiscMesh.Get(16, def.radius, def.thickness);  // simple convex collider, independent of the visual mesh
            mc.convex = true;

            // These components must exist before AddComponent<Slammer>, because Initialize reads
            // them with GetComponent.
            go.AddComponent<Rigidbody>();
            go.AddComponent<TorneRex.Physics.PhysicsContactRelay>();

            Slammer s = go.AddComponent<Slammer>();
            s.Initialize(def, world);
            return s;
        }

        public void Initialize(SlammerDefinition def, TorneRex.Physics.IPhysicsWorld world)
        {
            Definition = def;
            Rigidbody rb = GetComponent<Rigidbody>();
            MeshCollider col = GetComponent<MeshCollider>();
            _relay = GetComponent<TorneRex.Physics.PhysicsContactRelay>();
            _body = new TorneRex.Physics.PhysXBody(rb, col);
            TorneRex.Physics.BodyPhysicsConfig cfg = def.BuildConfig();
            _body.Configure(in cfg);
            // Links the relay to this body so its contacts report this slammer's body.
            _relay.SelfBody = _body;
            // With a null world the body is configured but not registered.
            if (world != null) world.Register(_body);
        }

        public void ResetTo(Vector3 pos, Quaternion rot)
        {
            // Clears the kinematic flag and zeroes velocities before the move, then wakes the body
            // so it simulates from rest at the new pose.
            _body.IsKinematic = false;
            _body.LinearVelocity = Vector3.zero;
            _body.AngularVelocity = Vector3.zero;
            _body.MoveTo(pos, rot);
            _body.WakeUp();
        }

        /// <summary>Throws the slammer with a world-space velocity and angular velocity (rim spin).</summary>
        public void Launch(Vector3 velocity, Vector3 angularVelocity)
        {
            _body.LaunchWithSpin(velocity, angularVelocity);
        }
    }
}
