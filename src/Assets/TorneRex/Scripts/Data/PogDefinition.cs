/*
 * Each pog asset holds identity, spawn weight, art and one set of body physics numbers.
 * BuildConfig copies those numbers into a BodyPhysicsConfig. GetRuntimeMaterial lazily creates one
 * PhysicsMaterial per definition instance from the surface fields, and every config built later
 * reuses it.
 */
using System;
using System.Collections.Generic;
using TorneRex.Physics;
using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>Identity (id/name/weight/art) + the curated sim body definition: ONE physics recipe for every
    /// pog; new pogs are id/weight/art only at the surface. Rarity is cosmetic only. Geometry is in SIM-SPACE
    /// units.</summary>
    [CreateAssetMenu(menuName = "TorneRex/Pog Definition", fileName = "Pog")]
    public sealed class PogDefinition : ScriptableObject
    {
        [Header("Identity")]
        public string id = "pog";
        public string displayName = "Pog";
        public PogRarity rarity;                 // cosmetic
        /// <summary>
        /// StackGenerator's weighted pick clamps this at zero. A zero weight excludes the pog
        /// unless every weight in the pool is zero, and then the pick falls back to uniform.
        /// </summary>
        [Min(0f)] public float spawnWeight = 1f;

        [Header("Geometry (sim-space units)")]
        [Min(0.05f)] public float radius = 0.4f;
        /// <summary>
        /// StackGenerator places each centre half this thickness above the previous pog's top, plus
        /// the stack gap.
        /// </summary>
        [Min(0.05f)] public float thickness = 0.06f;

        [Header("Mass / inertia")]
        [Min(0.001f)] public float mass = 0.05f;
        [Tooltip("Local COM offset. In-plane <= 0.04, along-normal (Y) <= ~0.009. Cap matters: too much = perpetual creep.")]
        public Vector3 centerOfMassOffset = Vector3.zero;
        [Tooltip("Override inertia to avoid degenerate thin-disc inertia (jitter / over-eager flips).")]
        public bool overrideInertiaTensor = true;
        public Vector3 inertiaTensor = new Vector3(0.0015f, 0.0025f, 0.0015f);

        [Header("Damping / solver")]
        public float linearDamping = 0.05f;
        public float angularDamping = 0.08f;
        public float maxAngularVelocity = 100f;
        public int solverIterations = 10;
        public int solverVelocityIterations = 3;
        public float sleepThreshold = 0.002f;
        public float maxDepenetrationVelocity = 3f;

        [Header("Surface")]
        public float dynamicFriction = 0.4f;
        public float staticFriction = 0.5f;
        public float bounciness = 0.05f;
        public PhysicsMaterialCombine frictionCombine;
        public PhysicsMaterialCombine bounceCombine;

        [Header("Flip feel")]
        [Tooltip("Scales the flip threshold. >1 = harder to flip (more stable).")]
        public float baseStability = 1f;

        [Header("Rare / weird physics (optional)")]
        [SerializeReference]
        public List<IPogPhysicsModifier> modifiers = new List<IPogPhysicsModifier>();
        [Header("Visuals")]
        [Tooltip("Front (face-up) artwork. Square PNG; art inside the centered circle. Null = flat faceUpColor.")]
        public Texture2D frontTexture;
        public Color faceUpColor = new Color(0.95f, 0.85f, 0.2f);
        public Color faceDownColor = new Color(0.2f, 0.3f, 0.5f);

        /// <summary>
        /// NonSerialized, so the material is never saved into the asset and is rebuilt on the first
        /// request after loading.
        /// </summary>
        [NonSerialized] PhysicsMaterial _runtimeMaterial;

        public PhysicsMaterial GetRuntimeMaterial()
        {
            // After the first call, later changes to the surface fields do not reach the cached
            // material.
            if (_runtimeMaterial == null)
                _runtimeMaterial = new PhysicsMaterial(name + "_Mat")
                {
                    dynamicFriction = dynamicFriction, staticFriction = staticFriction,
                    bounciness = bounciness, frictionCombine = frictionCombine, bounceCombine = bounceCombine,
                };
            return _runtimeMaterial;
        }

        public BodyPhysicsConfig BuildConfig()
        {
            // Collision detection and interpolation are fixed here rather than authored. The
            // material comes from the cache, so every body built from this definition shares one
            // PhysicsMaterial.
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

    /// <summary>Cosmetic rarity tier, lowest first.</summary>
    public enum PogRarity
    {
        /// <summary>
        /// Unity stores enum values as integers, so reordering these tiers changes what existing
        /// assets read back.
        /// </summary>
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Exotic,
    }
}
