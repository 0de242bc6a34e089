// Engine stand-in (Unity): Physics, PhysicsScene and Scene.GetPhysicsScene over one Jitter2 world per scene.
using System;
using System.Collections.Generic;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.LinearMath;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Physics
    {
        static Physics() => Engine.OnReset += ResetStandIn;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static float bounceThreshold { get; set; } = 2f;
        public static float defaultMaxAngularSpeed { get; set; } = 50f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;

        // The engine loop calls this after each round of FixedUpdate: it steps the default physics scene.
        internal static void AutoSimulate(float dt)
        {
            if (simulationMode == SimulationMode.FixedUpdate) PhysicsRegistry.Step(0, dt);
        }

        // Engine.Reset (through Engine.OnReset): forget every body and world, restore the defaults.
        internal static void ResetStandIn()
        {
            PhysicsRegistry.Reset();
            gravity = new Vector3(0f, -9.81f, 0f);
            simulationMode = SimulationMode.FixedUpdate;
            bounceThreshold = 2f;
            defaultMaxAngularSpeed = 50f;
            defaultSolverIterations = 6;
            defaultSolverVelocityIterations = 1;
        }

        /// <summary>
        /// The queryTriggerInteraction argument is not passed on here, while Unity uses it to
        /// decide whether trigger colliders are hit.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var w = PhysicsRegistry.GetWorld(0, false);
            if (w == null || results == null || direction.sqrMagnitude < 1e-12f) return 0;
            var dir = direction.normalized;
            int count = 0;
            w.J.DynamicTree.RayCast(PhysConv.J(origin), PhysConv.J(dir), maxDistance,
                p => w.Accepts(p, layerMask) != null,
                r =>
                {
                    var c = w.Accepts(r.Entity, layerMask);
                    if (c != null && count < results.Length)
                        results[count++] = new RaycastHit { m_Collider = c, point = origin + dir * r.Lambda, normal = PhysConv.U(r.Normal), distance = r.Lambda };
                    return false; // keep going: every hit is collected
                },
                out _, out _, out _);
            return count;
        }
    }

    public struct PhysicsScene : IEquatable<PhysicsScene>
    {
        internal int m_Handle;

        public void Simulate(float step) => PhysicsRegistry.Step(m_Handle, step);

        /// <summary>
        /// The queryTriggerInteraction argument is unused here too, while Unity uses it to include
        /// or skip trigger colliders.
        /// </summary>
        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var w = PhysicsRegistry.GetWorld(m_Handle, false);
            if (w == null || results == null) return 0;
            var c = PhysConv.J(position);
            var box = new JBoundingBox(c - new JVector(radius), c + new JVector(radius));
            var candidates = new List<IDynamicTreeProxy>();
            w.J.DynamicTree.Query(candidates, box);
            var sphere = SupportPrimitives.CreateSphere(radius);
            int count = 0;
            foreach (var p in candidates)
            {
                var col = w.Accepts(p, layerMask);
                if (col == null || count >= results.Length || Array.IndexOf(results, col, 0, count) >= 0) continue;
                var shape = (RigidBodyShape)p;
                var ori = shape.RigidBody.Orientation;
                var rel = shape.RigidBody.Position - c;
                if (NarrowPhase.Overlap(in sphere, in shape, in ori, in rel)) results[count++] = col;
            }
            return count;
        }

        public bool Equals(PhysicsScene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is PhysicsScene o && Equals(o);
        public override int GetHashCode() => m_Handle;
    }

    public static class PhysicsSceneExtensions
    {
        public static PhysicsScene GetPhysicsScene(this Scene scene) => new PhysicsScene { m_Handle = PhysicsRegistry.WorldKey(scene.handle) };
    }
}
