/*
 * Holds one slammer's tunable values as an asset and turns them into runtime physics objects.
 * GetRuntimeMaterial builds a PhysicsMaterial from the surface fields on first call and returns
 * that same instance afterwards. BuildConfig copies the mass, damping, inertia and solver fields
 * into a BodyPhysicsConfig and attaches that material. It also fixes continuous speculative
 * collision detection and interpolation. Because the material is cached, changes to the surface
 * fields after the first call do not reach it.
 */
using TorneRex.Core;
using TorneRex.Physics;
using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>
    /// Data asset for one slammer flavour: geometry + mass/inertia/damping + surface + spin authority.
    /// </summary>
    [CreateAssetMenu(menuName = "TorneRex/Slammer Definition", fileName = "Slammer")]
    public sealed class SlammerDefinition : ScriptableObject
    {
        public string displayName = "Slammer";
        public Color color = new Color(0.72f, 0.72f, 0.75f);

        [Header("Geometry (sim-space units)")]
        [Min(0.05f)] public float radius = 0.5f;
        [Min(0.05f)] public float thickness = 0.12f;

        [Header("Mass / inertia / damping")]
        [Min(0.001f)] public float mass = 0.5f;
        /// <summary>
        /// Passed straight through as the config's centerOfMass.
        /// </summary>
        public Vector3 centerOfMassOffset = Vector3.zero;
        public bool overrideInertiaTensor = true;
        /// <summary>
        /// Copied together with overrideInertiaTensor so the solver side can choose whether to use
        /// it.
        /// </summary>
        public Vector3 inertiaTensor = new Vector3(0.02f, 0.02f, 0.03f);
        public float linearDamping = 0.02f;
        public float angularDamping = 0.04f;
        public float maxAngularVelocity = 120f;
        public int solverIterations = 10;
        public int solverVelocityIterations = 3;
        public float sleepThreshold = 0.005f;
        public float maxDepenetrationVelocity = 5f;

        [Header("Surface")]
        public float dynamicFriction = 0.35f;
        public float staticFriction = 0.45f;
        public float bounciness = 0.1f;
        /// <summary>
        /// Left at the enum's first value, Average, by default.
        /// </summary>
        public PhysicsMaterialCombine frictionCombine;
        /// <summary>
        /// Maximum means a contact bounces with the higher bounciness of the two materials.
        /// </summary>
        public PhysicsMaterialCombine bounceCombine = PhysicsMaterialCombine.Maximum;

        [Header("Spin authority")]
        public float curlAuthority = 1f;
        public float backSideAuthority = 1f;
        public float baseImpactMultiplier = 1f;

        /// <summary>
        /// Not serialized, so each load of the asset starts with no material and builds a fresh one
        /// on first request.
        /// </summary>
        [System.NonSerialized] private PhysicsMaterial _runtimeMaterial;

        /// <summary>Lazily builds the shared runtime PhysicsMaterial (read-only at runtime — safe to share).</summary>
        public PhysicsMaterial GetRuntimeMaterial()
        {
            if (_runtimeMaterial == null)
            {
                // Named after the asset, e.g. an asset called Slammer yields "Slammer_Mat".
                _runtimeMaterial = new PhysicsMaterial(name + "_Mat")
                {
                    dynamicFriction = dynamicFriction,
                    staticFriction = staticFriction,
                    bounciness = bounciness,
                    frictionCombine = frictionCombine,
                    bounceCombine = bounceCombine,
                };
            }
            return _runtimeMaterial;
        }

        /// <summary>Builds the solver-facing config for this slammer.</summary>
        public BodyPhysicsConfig BuildConfig()
        {
            // Each config built here references the one cached material, so bodies from this
            // definition share it.
            return new BodyPhysicsConfig
            {
                mass = mass,
                centerOfMass = centerOfMassOffset,
                linearDamping = linearDamping,
                angularDamping = angularDamping,
                maxAngularVelocity = maxAngularVelocity,
                overrideInertiaTensor = overrideInertiaTensor,
                inertiaTensor = inertiaTensor,
                collisionDetection = CollisionDetectionMode.ContinuousSpeculative,
                maxDepenetrationVelocity = maxDepenetrationVelocity,
                solverIterations = solverIterations,
                solverVelocityIterations = solverVelocityIterations,
                sleepThreshold = sleepThreshold,
                interpolate = true,
                material = GetRuntimeMaterial(),
            };
        }
    }
}
