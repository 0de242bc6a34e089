// Engine stand-in (Unity): the Jitter2 side of physics — worlds per scene, bodies that follow their objects, contacts.
using System;
using System.Collections.Generic;
using Jitter2;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.Dynamics;
using Jitter2.LinearMath;

namespace UnityEngine.StandIn
{
    internal static class PhysConv
    {
        public static JVector J(Vector3 v) => new JVector(v.x, v.y, v.z);
        public static JQuaternion J(Quaternion q) => new JQuaternion(q.x, q.y, q.z, q.w);
        public static Vector3 U(JVector v) => new Vector3(v.X, v.Y, v.Z);
        public static Quaternion U(JQuaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }

    // Every live Collider and Rigidbody; brings the Jitter2 bodies in line with them before each step.
    internal static class PhysicsRegistry
    {
        // Each step runs Steps Jitter2 steps of Substeps substeps (deterministic solver): thin stacked discs rest
        // stably at 1/90 s and fast slams don't sink into them; iterations per substep follow the bodies' settings.
        internal const int Steps = 3, Substeps = 2;
        static readonly List<Rigidbody> Rigidbodies = new List<Rigidbody>();
        static readonly List<Collider> Colliders = new List<Collider>();
        static readonly Dictionary<int, PhysWorld> Worlds = new Dictionary<int, PhysWorld>();

        public static void Add(Rigidbody rb) => Rigidbodies.Add(rb);
        public static void Add(Collider c) => Colliders.Add(c);

        public static void Remove(Rigidbody rb)
        {
            Rigidbodies.Remove(rb);
            rb.body?.Destroy();
        }

        public static void Remove(Collider c)
        {
            Colliders.Remove(c);
            c.staticBody?.Destroy();
            c.owner?.Invalidate();
        }

        // Scenes made with LocalPhysicsMode.Physics3D have a world of their own; the others share the default one (key 0).
        public static int WorldKey(int sceneHandle) =>
            SceneManagement.SceneManager.Data(sceneHandle)?.Mode == SceneManagement.LocalPhysicsMode.Physics3D ? sceneHandle : 0;

        public static PhysWorld GetWorld(int handle, bool create)
        {
            if (Worlds.TryGetValue(handle, out var w)) return w;
            if (!create) return null;
            return Worlds[handle] = new PhysWorld(handle);
        }

        public static void Reset()
        {
            foreach (var w in Worlds.Values) w.J.Dispose();
            Worlds.Clear();
            foreach (var rb in Rigidbodies) rb.body = null;
            foreach (var c in Colliders) { c.staticBody = null; c.owner = null; }
            Rigidbodies.Clear();
            Colliders.Clear();
        }

        public static void Step(int handle, float dt)
        {
            Sync();
            if (dt <= 0f) return;
            GetWorld(handle, false)?.Step(dt);
        }

        // Creates, rebuilds, moves and removes bodies so they match the objects, then drops empty worlds.
        static void Sync()
        {
            for (int i = 0; i < Rigidbodies.Count; i++) SyncRigidbody(Rigidbodies[i]);
            for (int i = 0; i < Colliders.Count; i++) SyncStatic(Colliders[i]);
            List<int> empty = null;
            foreach (var kv in Worlds) if (kv.Value.Bodies.Count == 0) (empty ??= new List<int>()).Add(kv.Key);
            if (empty != null) foreach (var h in empty) { Worlds[h].J.Dispose(); Worlds.Remove(h); }
        }

        static readonly List<ShapeSig> TmpSig = new List<ShapeSig>();

        static void SyncRigidbody(Rigidbody rb)
        {
            var go = rb.gameObject;
            if (!go.activeInHierarchy) { rb.body?.Destroy(); return; }
            int handle = WorldKey(go.scene.handle);
            TmpSig.Clear();
            var rt = rb.transform;
            var rbScale = rt.lossyScale;
            foreach (var c in rb.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || c.attachedRigidbody != rb) continue;
                Vector3 p = Vector3.zero, s = Vector3.one;
                var q = Quaternion.identity;
                for (var t = c.transform; t != rt && t != null; t = t.parent)
                {
                    p = t.localPosition + t.localRotation * Vector3.Scale(t.localScale, p);
                    q = t.localRotation * q;
                    s = Vector3.Scale(t.localScale, s);
                }
                TmpSig.Add(new ShapeSig(c, Vector3.Scale(rbScale, p), q, Vector3.Scale(rbScale, s)));
            }
            var b = rb.body;
            if (b != null && (b.invalid || b.world.Handle != handle || !ShapeSig.Same(b.sig, TmpSig))) { b.Destroy(); b = null; }
            if (b == null) PhysBody.Create(GetWorld(handle, true), rb, null, new List<ShapeSig>(TmpSig));
            else b.FollowTransform();
        }

        static void SyncStatic(Collider c)
        {
            var go = c.gameObject;
            bool want = c.enabled && go.activeInHierarchy && c.attachedRigidbody == null;
            var b = c.staticBody;
            if (!want) { b?.Destroy(); return; }
            int handle = WorldKey(go.scene.handle);
            var scale = c.transform.lossyScale;
            if (b != null && (b.invalid || b.world.Handle != handle || !ShapeSig.Near(b.sig[0].scale, scale) || b.sig[0].version != c.ShapeVersion)) { b.Destroy(); b = null; }
            if (b == null) PhysBody.Create(GetWorld(handle, true), null, c, new List<ShapeSig> { new ShapeSig(c, Vector3.zero, Quaternion.identity, scale) });
            else b.FollowTransform();
        }
    }

    internal readonly struct ShapeSig
    {
        public readonly Collider collider;
        public readonly int version;
        public readonly Vector3 pos, scale;
        public readonly Quaternion rot;

        public ShapeSig(Collider c, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            collider = c; version = c.ShapeVersion; this.pos = pos; this.rot = rot; this.scale = scale;
        }

        public static bool Same(List<ShapeSig> a, List<ShapeSig> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var x = a[i]; var y = b[i];
                if (!ReferenceEquals(x.collider, y.collider) || x.version != y.version || !Near(x.pos, y.pos) || !Near(x.scale, y.scale) || Quaternion.Dot(x.rot, y.rot) < 1f - 1e-9f) return false;
            }
            return true;
        }

        // lossyScale and relative poses carry rounding noise as bodies turn: compare with a tolerance.
        public static bool Near(Vector3 a, Vector3 b) =>
            Math.Abs(a.x - b.x) <= 1e-5f * (1f + Math.Abs(a.x)) && Math.Abs(a.y - b.y) <= 1e-5f * (1f + Math.Abs(a.y)) && Math.Abs(a.z - b.z) <= 1e-5f * (1f + Math.Abs(a.z));
    }

    // One Jitter2 body: a Rigidbody with its colliders (compound), or a single static collider.
    internal sealed class PhysBody
    {
        public PhysWorld world;
        public RigidBody j;
        public Rigidbody rb;
        public Collider staticCollider;
        public Transform tr;
        public List<ShapeSig> sig;
        public readonly List<(Collider c, RigidBodyShape s)> shapes = new List<(Collider, RigidBodyShape)>();
        public Vector3 com;                        // centre of mass in the body's (unscaled) frame
        public float maxInertia = 1f;
        public bool invalid;
        Vector3 _lastPos; Quaternion _lastRot;      // transform pose as read back after the last write
        JVector _lastJPos; JQuaternion _lastJRot;   // Jitter2 pose at that write
        public JVector preVel, preAng, prePos;      // velocities before the step (relative velocity of new contacts)

        public bool IsDynamic => rb != null && !rb.isKinematic;

        public static PhysBody Create(PhysWorld w, Rigidbody rb, Collider staticCollider, List<ShapeSig> sig)
        {
            var b = new PhysBody { world = w, rb = rb, staticCollider = staticCollider, sig = sig };
            b.tr = rb != null ? rb.transform : staticCollider.transform;
            foreach (var e in sig)
            {
                var s = e.collider.BuildShape(e.pos, e.rot, e.scale);
                if (s != null) b.shapes.Add((e.collider, s));
            }

            float mass = rb != null ? rb.mass : 1f;
            var inertia = JSymmetricMatrix.Identity;
            if (rb != null)
            {
                AutoMass(b.shapes, out var autoCom, out var autoInertia);
                b.com = rb.HasCenterOfMass ? rb.centerOfMass : autoCom;
                if (rb.HasInertia)
                {
                    var d = rb.inertiaTensor;
                    var r = JMatrix.CreateFromQuaternion(PhysConv.J(rb.inertiaTensorRotation));
                    inertia = JSymmetricMatrix.Transform(JSymmetricMatrix.CreateScale(Math.Max(d.x, 1e-9f), Math.Max(d.y, 1e-9f), Math.Max(d.z, 1e-9f)), r);
                    b.maxInertia = Math.Max(d.x, Math.Max(d.y, d.z));
                }
                else
                {
                    inertia = JSymmetricMatrix.Multiply(autoInertia, mass);
                    b.maxInertia = Math.Max(inertia.M11, Math.Max(inertia.M22, inertia.M33));
                }
            }
            var shift = PhysConv.J(-b.com);
            foreach (var (_, s) in b.shapes)
            {
                if (s is TransformedShape ts) ts.Translation += shift;
                else if (s is PointCloudShape pc) pc.Shift = shift;
            }

            var j = b.j = w.J.CreateRigidBody();
            j.Tag = b;
            var list = new List<RigidBodyShape>();
            foreach (var (c, s) in b.shapes) { list.Add(s); c.owner = b; }
            if (list.Count > 0) j.AddShapes(list, MassInertiaUpdateMode.Preserve);
            foreach (var (c, s) in b.shapes) { w.ShapeColliders[s.ShapeId] = c; w.Shapes[s.ShapeId] = s; }
            j.BeginCollide += w.OnBeginCollide;
            j.DeactivationTime = TimeSpan.FromSeconds(0.5);

            var pos = b.tr.position; var rot = b.tr.rotation;
            if (rb == null)
            {
                j.MotionType = MotionType.Static;
                staticCollider.staticBody = b;
            }
            else
            {
                j.SetMassInertia(inertia, mass, false);
                j.MotionType = rb.isKinematic ? MotionType.Kinematic : MotionType.Dynamic;
                j.AffectedByGravity = rb.useGravity;
                // Continuous, ContinuousDynamic and ContinuousSpeculative all turn on the same
                // Jitter2 CCD here, while Unity treats them as different methods.
                j.EnableCcd = rb.collisionDetectionMode != CollisionDetectionMode.Discrete;
                rb.body = b;
                b.ApplySleepThreshold();
            }
            b.SetPose(pos, rot);
            if (b.IsDynamic)
            {
                j.Velocity = PhysConv.J(rb.StoredLinearVelocity);
                j.AngularVelocity = PhysConv.J(rb.StoredAngularVelocity);
            }
            w.Bodies.Add(b);
            return b;
        }

        // Mass properties at unit density and unit mass: centre of mass and inertia about it.
        static void AutoMass(List<(Collider c, RigidBodyShape s)> shapes, out Vector3 com, out JSymmetricMatrix inertia)
        {
            float total = 0f; var c = JVector.Zero; var io = JSymmetricMatrix.Zero;
            foreach (var (_, s) in shapes)
            {
                s.CalculateMassInertia(out var i, out var sc, out var m);
                total += m; c += sc * m; io = JSymmetricMatrix.Add(io, i);
            }
            if (total <= 0f) { com = Vector3.zero; inertia = JSymmetricMatrix.Identity; return; }
            c *= 1f / total;
            // parallel axis: inertia about the centre of mass
            var shiftM = JSymmetricMatrix.Multiply(JSymmetricMatrix.Subtract(JSymmetricMatrix.CreateScale(c.LengthSquared(), c.LengthSquared(), c.LengthSquared()), JSymmetricMatrix.Outer(c)), total);
            inertia = JSymmetricMatrix.Multiply(JSymmetricMatrix.Subtract(io, shiftM), 1f / total);
            com = PhysConv.U(c);
        }

        public Vector3 BodyPosition => PhysConv.U(j.Position) - PhysConv.U(j.Orientation) * com;

        void SetPose(Vector3 pos, Quaternion rot)
        {
            j.Orientation = PhysConv.J(rot);
            j.Position = PhysConv.J(pos + rot * com);
            _lastPos = pos; _lastRot = rot;
            _lastJPos = j.Position; _lastJRot = j.Orientation;
        }

        // Rigidbody.position/rotation written by code: move the body and its transform.
        public void Teleport(Vector3 pos, Quaternion rot)
        {
            tr.SetPositionAndRotation(pos, rot);
            SetPose(tr.position, tr.rotation);
            if (IsDynamic) j.SetActivationState(true);
        }

        // A transform moved by code since the last write-back teleports the body.
        public void FollowTransform()
        {
            var pos = tr.position; var rot = tr.rotation;
            if (pos.Equals(_lastPos) && rot.Equals(_lastRot)) return;
            SetPose(pos, rot);
        }

        // After a step: the Rigidbody's transform takes the body's pose.
        public void WriteBack()
        {
            var jp = j.Position; var jr = j.Orientation;
            if (jp.Equals(_lastJPos) && jr.Equals(_lastJRot)) return;
            var rot = PhysConv.U(jr);
            tr.SetPositionAndRotation(PhysConv.U(jp) - rot * com, rot);
            _lastPos = tr.position; _lastRot = tr.rotation;
            _lastJPos = jp; _lastJRot = jr;
        }

        public void ApplySleepThreshold()
        {
            if (rb == null) return;
            float e = rb.sleepThreshold;
            float lin = MathF.Sqrt(2f * e);
            float ang = MathF.Sqrt(2f * e * rb.mass / Math.Max(maxInertia, 1e-9f));
            j.DeactivationThreshold = (ang, lin);
        }

        public void MaterialsChanged()
        {
            foreach (var a in j.Contacts) world.OnBeginCollide(a);
        }

        // Settings that need new shapes or mass properties: rebuilt at the next step.
        public void Invalidate() => invalid = true;

        public void Destroy()
        {
            if (IsDynamic && world.J != null && !world.J.IsDisposed) rb.StoreVelocities(PhysConv.U(j.Velocity), PhysConv.U(j.AngularVelocity));
            foreach (var (c, s) in shapes)
            {
                world.ShapeColliders.Remove(s.ShapeId);
                world.Shapes.Remove(s.ShapeId);
                if (c.owner == this) c.owner = null;
            }
            if (!world.J.IsDisposed) world.J.Remove(j);
            world.Bodies.Remove(this);
            if (rb != null && rb.body == this) rb.body = null;
            if (staticCollider != null && staticCollider.staticBody == this) staticCollider.staticBody = null;
        }
    }

    internal sealed class PhysWorld
    {
        public readonly int Handle;
        public readonly World J = new World();
        public readonly List<PhysBody> Bodies = new List<PhysBody>();
        public readonly Dictionary<ulong, Collider> ShapeColliders = new Dictionary<ulong, Collider>();
        public readonly Dictionary<ulong, RigidBodyShape> Shapes = new Dictionary<ulong, RigidBodyShape>();
        readonly Dictionary<long, (ulong, ulong)> _pairShapes = new Dictionary<long, (ulong, ulong)>();
        HashSet<long> _touching = new HashSet<long>(), _touchingNext = new HashSet<long>();
        readonly List<(Collider, Collider, ArbiterKey, Collision, Collision)> _entered = new List<(Collider, Collider, ArbiterKey, Collision, Collision)>();
        readonly Dictionary<ArbiterKey, float> _impulses = new Dictionary<ArbiterKey, float>();
        const float ContactOffset = 0.01f;

        public PhysWorld(int handle)
        {
            Handle = handle;
            J.SubstepCount = PhysicsRegistry.Substeps;
            J.SolveMode = SolveMode.Deterministic;
            J.PostSubStep += _ => SumImpulses();
        }

        public Collider Accepts(IDynamicTreeProxy p, int layerMask)
        {
            if (p is not RigidBodyShape s || !ShapeColliders.TryGetValue(s.ShapeId, out var c)) return null;
            return (layerMask & (1 << c.gameObject.layer)) != 0 ? c : null;
        }

        void SumImpulses()
        {
            foreach (ref var cd in J.RawData.ActiveContacts)
            {
                uint m = cd.UsageMask & 0xF; // points solved in this step (the others keep a stale impulse)
                float s = 0f;
                for (int i = 0; i < 4; i++)
                    if ((m & (1u << i)) != 0) s += Contact(ref cd, i).Impulse;
                if (s != 0f) _impulses[cd.Key] = _impulses.TryGetValue(cd.Key, out var o) ? o + s : s;
            }
        }

        // Friction and bounciness of the pair, combined as Unity does; no bounce below Physics.bounceThreshold.
        public void OnBeginCollide(Arbiter a)
        {
            ref var cd = ref a.Handle.Data;
            if (!ShapeColliders.TryGetValue(cd.Key.Key1, out var c1) || !ShapeColliders.TryGetValue(cd.Key.Key2, out var c2)) return;
            var m1 = c1.sharedMaterial; var m2 = c2.sharedMaterial;
            // Only the dynamic friction coefficient is used, also for contacts at rest, whereas
            // Unity applies a separate static friction until sliding starts.
            cd.Friction = PhysicsMaterial.Combine(m1 != null ? m1.dynamicFriction : 0.6f, m1 != null ? m1.frictionCombine : default,
                m2 != null ? m2.dynamicFriction : 0.6f, m2 != null ? m2.frictionCombine : default);
            float bounce = PhysicsMaterial.Combine(m1 != null ? m1.bounciness : 0f, m1 != null ? m1.bounceCombine : default,
                m2 != null ? m2.bounciness : 0f, m2 != null ? m2.bounceCombine : default);
            ref var c = ref cd.Contact0;
            var v1 = a.Body1.Velocity + JVector.Cross(a.Body1.AngularVelocity, c.RelativePosition1);
            var v2 = a.Body2.Velocity + JVector.Cross(a.Body2.AngularVelocity, c.RelativePosition2);
            float approach = -JVector.Dot(v2 - v1, c.Normal);
            cd.Restitution = approach > Physics.bounceThreshold ? Math.Clamp(bounce, 0f, 1f) : 0f;
        }

        public void Step(float dt)
        {
            int iters = 1, relax = 0;
            foreach (var b in Bodies)
            {
                if (b.rb == null) continue;
                iters = Math.Max(iters, b.rb.solverIterations);
                relax = Math.Max(relax, b.rb.solverVelocityIterations);
            }
            // Unity solves each Rigidbody with its own iteration counts; here the whole world
            // takes the largest counts among its bodies and spreads them over the substeps,
            // rounding up and capping at 8: with the defaults of 6 and 1 and two substeps, (6 + 1)
            // / 2 = 3 position and (1 + 1) / 2 = 1 velocity iterations per substep.
            J.SolverIterations = (Math.Clamp((iters + PhysicsRegistry.Substeps - 1) / PhysicsRegistry.Substeps, 1, 8), Math.Clamp((relax + PhysicsRegistry.Substeps - 1) / PhysicsRegistry.Substeps, 0, 8));
            J.Gravity = PhysConv.J(Physics.gravity);

            foreach (var b in Bodies)
            {
                if (!b.IsDynamic) continue;
                var rb = b.rb; var j = b.j;
                float h = dt / PhysicsRegistry.Steps;
                j.Damping = (Math.Clamp(rb.linearDamping * h, 0f, 1f), Math.Clamp(rb.angularDamping * h, 0f, 1f));
                if (!rb.pendingForce.Equals(Vector3.zero) || !rb.pendingTorque.Equals(Vector3.zero) || !rb.pendingAngular.Equals(Vector3.zero))
                {
                    j.Velocity += PhysConv.J(rb.pendingForce * dt);
                    j.AngularVelocity += PhysConv.J((rb.InverseInertiaTimes(rb.pendingTorque) + rb.pendingAngular) * dt);
                    rb.pendingForce = rb.pendingTorque = rb.pendingAngular = Vector3.zero;
                }
                ClampAngular(b);
                b.preVel = j.Velocity; b.preAng = j.AngularVelocity; b.prePos = j.Position;
            }

            _impulses.Clear();
            for (int k = 0; k < PhysicsRegistry.Steps; k++) { J.Step(dt / PhysicsRegistry.Steps, false); ScanContacts(); }

            foreach (var b in Bodies)
            {
                if (b.rb != null) b.rb.wakeRequested = false;
                if (!b.IsDynamic) continue;
                ClampAngular(b);
                b.WriteBack();
            }
            DeliverCollisions();
        }

        static void ClampAngular(PhysBody b)
        {
            float max = b.rb.maxAngularVelocity;
            var w = b.j.AngularVelocity;
            if (w.LengthSquared() > max * max) b.j.AngularVelocity = w * (max / w.Length());
        }

        static long PairKey(Collider a, Collider b) => a.id < b.id ? ((long)a.id << 32) | (uint)b.id : ((long)b.id << 32) | (uint)a.id;

        // Collider pairs touching during this step; those that did not touch at the previous step get OnCollisionEnter.
        void ScanContacts()
        {
            foreach (var b in Bodies)
            {
                if (b.rb == null) continue;
                foreach (var a in b.j.Contacts)
                {
                    ref var cd = ref a.Handle.Data;
                    uint valid = Touching(ref cd);
                    if (valid == 0) continue;
                    if (!ShapeColliders.TryGetValue(cd.Key.Key1, out var c1) || !ShapeColliders.TryGetValue(cd.Key.Key2, out var c2)) continue;
                    if (c1.owner?.j != a.Body1) (c1, c2) = (c2, c1);
                    long key = PairKey(c1, c2);
                    if (_touchingNext.Contains(key)) continue;
                    _impulses.TryGetValue(cd.Key, out var impulse);
                    float minSep = float.MaxValue;
                    for (int i = 0; i < 4; i++)
                        if ((valid & (1u << i)) != 0) minSep = Math.Min(minSep, Separation(a, Contact(ref cd, i)));
                    if (minSep > ContactOffset && impulse <= 0f) continue;
                    _touchingNext.Add(key);
                    _pairShapes[key] = (cd.Key.Key1, cd.Key.Key2);
                    if (_touching.Contains(key)) { cd.Restitution = 0f; continue; }
                    _entered.Add((c1, c2, cd.Key, MakeCollision(a, ref cd, c1, c2, false), MakeCollision(a, ref cd, c2, c1, true)));
                }
            }
        }

        void DeliverCollisions()
        {
            // Like Unity's contact offset: a pair whose contacts broke but that is still within ContactOffset stays in touch.
            foreach (var key in _touching)
            {
                if (_touchingNext.Contains(key) || !_pairShapes.TryGetValue(key, out var ids)) continue;
                if (Shapes.TryGetValue(ids.Item1, out var s1) && Shapes.TryGetValue(ids.Item2, out var s2) && Near(s1, s2)) _touchingNext.Add(key);
            }
            foreach (var key in _touching) if (!_touchingNext.Contains(key)) _pairShapes.Remove(key);
            (_touching, _touchingNext) = (_touchingNext, _touching);
            _touchingNext.Clear();
            if (_entered.Count == 0) return;
            var entered = _entered.ToArray();
            _entered.Clear();
            foreach (var (c1, c2, key, col1, col2) in entered)
            {
                _impulses.TryGetValue(key, out var impulse);
                col1.m_Impulse *= impulse;
                col2.m_Impulse *= impulse;
                Send(c1, col1);
                Send(c2, col2);
            }
        }

        static bool Near(RigidBodyShape s1, RigidBodyShape s2)
        {
            RigidBody b1 = s1.RigidBody, b2 = s2.RigidBody;
            if (b1 == null || b2 == null) return false;
            JQuaternion o1 = b1.Orientation, o2 = b2.Orientation;
            JVector p1 = b1.Position, p2 = b2.Position;
            return !NarrowPhase.Distance(in s1, in s2, in o1, in o2, in p1, in p2, out _, out _, out _, out float d) || d <= ContactOffset;
        }

        // Contact points that are current or that the solver used this step.
        static uint Touching(ref ContactData cd) => (cd.UsageMask | (cd.UsageMask >> 4)) & 0xF;

        static ref ContactData.Contact Contact(ref ContactData cd, int i)
        {
            switch (i)
            {
                case 0: return ref cd.Contact0;
                case 1: return ref cd.Contact1;
                case 2: return ref cd.Contact2;
                default: return ref cd.Contact3;
            }
        }

        static float Separation(Arbiter a, in ContactData.Contact c)
        {
            var p1 = a.Body1.Position + c.RelativePosition1;
            var p2 = a.Body2.Position + c.RelativePosition2;
            return JVector.Dot(p2 - p1, c.Normal);
        }

        // The pair seen from `self`: Jitter2's normal pushes body 2 away from body 1; Unity's points at `self`.
        Collision MakeCollision(Arbiter a, ref ContactData cd, Collider self, Collider other, bool selfIsBody2)
        {
            var col = new Collision { m_Collider = other };
            uint valid = Touching(ref cd);
            var mean = Vector3.zero; var n = Vector3.zero;
            for (int i = 0; i < 4; i++)
            {
                if ((valid & (1u << i)) == 0) continue;
                ref var c = ref Contact(ref cd, i);
                var p1 = a.Body1.Position + c.RelativePosition1;
                var p2 = a.Body2.Position + c.RelativePosition2;
                var normal = PhysConv.U(c.Normal) * (selfIsBody2 ? 1f : -1f);
                var point = PhysConv.U((p1 + p2) * 0.5f);
                col.m_Contacts.Add(new ContactPoint { m_Point = point, m_Normal = normal });
                mean += point; n += normal;
            }
            mean /= col.m_Contacts.Count;
            col.m_Impulse = n.normalized; // times the step's total impulse when delivered
            var selfBody = selfIsBody2 ? a.Body2 : a.Body1;
            var otherBody = selfIsBody2 ? a.Body1 : a.Body2;
            col.m_RelativeVelocity = PointVelocity(otherBody, mean) - PointVelocity(selfBody, mean);
            return col;
        }

        static Vector3 PointVelocity(RigidBody j, Vector3 point)
        {
            if (j.Tag is not PhysBody b || !b.IsDynamic) return Vector3.zero;
            return PhysConv.U(b.preVel + JVector.Cross(b.preAng, PhysConv.J(point) - b.prePos));
        }

        static void Send(Collider c, Collision collision)
        {
            if (c == null) return;
            var go = c.gameObject;
            // OnCollisionEnter is the only message sent; this code raises neither OnCollisionStay
            // nor OnCollisionExit, both of which Unity also sends.
            go.SendStandInMessage("OnCollisionEnter", collision);
            var rb = c.attachedRigidbody;
            if (rb != null && rb.gameObject != go) rb.gameObject.SendStandInMessage("OnCollisionEnter", collision);
        }
    }
}
