/*
 * Turns catalog data into lookup tables of pog and slammer definitions keyed by id, plus a map of
 * front art hashes and a list of sets. FromCatalogData creates a new ScriptableObject for each
 * valid entry through Build or BuildSlammer, which clamp or default every raw field, and records
 * it in the owned lists. FromGameConfig only indexes pog definitions that already exist, so it
 * owns nothing and fills no slammers, art or sets. Dispose destroys the owned objects and empties
 * every table, after which every lookup returns null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorneRex.Sim
{
    /// <summary>
    /// The client's PogDefinition and SlammerDefinition catalog. Two sources feed it:
    ///  • <see cref="FromCatalogData"/> — built from the server catalog data the client downloaded/cached.
    ///  • <see cref="FromGameConfig"/> — built from the shipping GameConfig pool (fallback/offline path).
    /// Both produce RUNTIME ScriptableObjects (never asset files).
    ///
    /// LIFETIME: the catalog owns the ScriptableObjects it creates in <see cref="FromCatalogData"/> and
    /// destroys them on <see cref="Dispose"/>. Keep it alive while anything still reads those definitions.
    /// Explicit ownership, never GC timing.
    /// </summary>
    public sealed class PogCatalog
    {
        /// <summary>
        /// Keyed by the definition id; a later entry with the same id replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, TorneRex.Data.PogDefinition> _defs = new Dictionary<string, TorneRex.Data.PogDefinition>();
        private readonly Dictionary<string, TorneRex.Data.SlammerDefinition> _slammers = new Dictionary<string, TorneRex.Data.SlammerDefinition>();
        /// <summary>
        /// The "slammer:" prefix keeps a slammer id from overwriting a pog entry that has the same
        /// id.
        /// </summary>
        private readonly Dictionary<string, string> _art = new Dictionary<string, string>();     // defId / "slammer:<id>" -> frontArtHash
        private readonly List<SetData> _sets = new List<SetData>();
        /// <summary>
        /// Only FromCatalogData fills these two lists, and Dispose destroys only what they hold, so
        /// definitions borrowed from GameConfig are never destroyed here.
        /// </summary>
        private readonly List<TorneRex.Data.PogDefinition> _owned = new List<TorneRex.Data.PogDefinition>();
        private readonly List<TorneRex.Data.SlammerDefinition> _ownedSlammers = new List<TorneRex.Data.SlammerDefinition>();

        /// <summary>
        /// Stays 0 for a catalog built from GameConfig or from null data.
        /// </summary>
        public int Version { get; private set; }
        public IReadOnlyDictionary<string, TorneRex.Data.PogDefinition> Defs => _defs;
        public IReadOnlyDictionary<string, TorneRex.Data.SlammerDefinition> Slammers => _slammers;
        public IReadOnlyList<SetData> Sets => _sets;

        /// <summary>
        /// Null-safe lookups: a null or unknown id gives null instead of throwing.
        /// </summary>
        public TorneRex.Data.PogDefinition Get(string id) => id != null && _defs.TryGetValue(id, out var d) ? d : null;
        public TorneRex.Data.SlammerDefinition GetSlammer(string id) => id != null && _slammers.TryGetValue(id, out var d) ? d : null;

        /// <summary>frontArtHash for art: key — a pog defId or "slammer:&lt;id&gt;" — or null if the server
        /// gave none (procedural visuals fall back).</summary>
        public string ArtHash(string id) => id != null && _art.TryGetValue(id, out var h) ? h : null;

        // ---------------------------------------------------------------- build from STORED catalog JSON

        public static PogCatalog FromCatalogData(CatalogData data)
        {
            var cat = new PogCatalog();
            // Null data gives an empty catalog rather than an exception, so callers can build
            // unconditionally.
            if (data == null) return cat;
            cat.Version = data.version;
            if (data.sets != null) cat._sets.AddRange(data.sets);
            if (data.defs != null)
                foreach (var d in data.defs)
                {
                    // Entries without an id are skipped, because the id is the dictionary key.
                    if (d == null || string.IsNullOrEmpty(d.id)) continue;
                    var def = Build(d);
                    cat._defs[d.id] = def;
                    // If two entries share an id, both objects land in _owned even though only the
                    // second stays in _defs, so Dispose still destroys the first.
                    cat._owned.Add(def);
                    // With no hash stored, ArtHash returns null for this id.
                    if (!string.IsNullOrEmpty(d.frontArtHash)) cat._art[d.id] = d.frontArtHash;
                }
            if (data.slammers != null)
                foreach (var s in data.slammers)
                {
                    if (s == null || string.IsNullOrEmpty(s.id)) continue;
                    var slam = BuildSlammer(s);
                    cat._slammers[s.id] = slam;
                    cat._ownedSlammers.Add(slam);
                    // Stored under "slammer:<id>", so ArtHash must be called with that prefixed
                    // key for slammers.
                    if (!string.IsNullOrEmpty(s.frontArtHash)) cat._art["slammer:" + s.id] = s.frontArtHash;
                }
            return cat;
        }

        private static TorneRex.Data.SlammerDefinition BuildSlammer(SlammerDefData d)
        {
            var s = ScriptableObject.CreateInstance<TorneRex.Data.SlammerDefinition>();
            s.name = "rt_slammer_" + d.id;
            s.displayName = string.IsNullOrEmpty(d.displayName) ? d.id : d.displayName;
            // Floors keep the physics values usable when a field is zero or missing, for example
            // radius 0 becomes 0.05. Slammer thickness is floored at 0.05, while Build floors pog
            // thickness at 0.01.
            s.radius = Mathf.Max(0.05f, d.radius);
            s.thickness = Mathf.Max(0.05f, d.thickness);
            s.mass = Mathf.Max(0.001f, d.mass);
            s.overrideInertiaTensor = d.overrideInertia;
            // Each axis is floored at 1e-5 whether or not overrideInertia is set.
            s.inertiaTensor = new Vector3(Mathf.Max(1e-5f, d.inX), Mathf.Max(1e-5f, d.inY), Mathf.Max(1e-5f, d.inZ));
            s.linearDamping = Mathf.Max(0f, d.linearDamping);
            s.angularDamping = Mathf.Max(0f, d.angularDamping);
            s.maxAngularVelocity = Mathf.Max(1f, d.maxAngularVelocity);
            s.solverIterations = Mathf.Max(1, d.solverIterations);
            s.solverVelocityIterations = Mathf.Max(1, d.solverVelocityIterations);
            s.sleepThreshold = Mathf.Max(0f, d.sleepThreshold);
            s.maxDepenetrationVelocity = Mathf.Max(0.1f, d.maxDepenetrationVelocity);
            s.dynamicFriction = Mathf.Clamp01(d.dynamicFriction);
            s.staticFriction = Mathf.Clamp01(d.staticFriction);
            s.bounciness = Mathf.Clamp01(d.bounciness);
            s.frictionCombine = ParseCombine(d.frictionCombine);
            s.bounceCombine = ParseCombine(d.bounceCombine);
            // A zero or negative value, such as the default of an unset float, becomes the neutral
            // 1 rather than a zero multiplier.
            s.curlAuthority = d.curlAuthority <= 0f ? 1f : d.curlAuthority;
            s.backSideAuthority = d.backSideAuthority <= 0f ? 1f : d.backSideAuthority;
            s.baseImpactMultiplier = d.baseImpactMultiplier <= 0f ? 1f : d.baseImpactMultiplier;
            // A null hex becomes "", which fails to parse, so the slammer gets the fallback grey.
            if (!ColorUtility.TryParseHtmlString(d.colorHex ?? "", out s.color))
                s.color = new Color(0.72f, 0.72f, 0.75f);
            return s;
        }

        /// <summary>
        /// Fallback/offline path: reference the shipping GameConfig pool directly. These definitions are
        /// not owned by the catalog and are not destroyed on <see cref="Dispose"/>.
        /// </summary>
        public static PogCatalog FromGameConfig(TorneRex.Data.GameConfig cfg)
        {
            var cat = new PogCatalog();
            // A null config or a null pool gives an empty catalog.
            if (cfg?.pogPool == null) return cat;
            foreach (var p in cfg.pogPool)
                if (p != null && !string.IsNullOrEmpty(p.id)) cat._defs[p.id] = p;
            return cat;
        }

        private static TorneRex.Data.PogDefinition Build(PogDefData d)
        {
            var p = ScriptableObject.CreateInstance<TorneRex.Data.PogDefinition>();
            // The "rt_" and "rt_slammer_" prefixes mark the objects as built at runtime in the
            // object name.
            p.name = "rt_" + d.id;
            p.id = d.id;
            p.displayName = string.IsNullOrEmpty(d.displayName) ? d.id : d.displayName;
            // Parsing ignores case, so "rare" and "Rare" both match. An unknown or null string
            // falls back to Common.
            p.rarity = ParseRarity(d.rarity);
            p.spawnWeight = Mathf.Max(0f, d.spawnWeight);
            p.radius = Mathf.Max(0.05f, d.radius);
            p.thickness = Mathf.Max(0.01f, d.thickness);
            p.mass = Mathf.Max(0.001f, d.mass);
            // The centre-of-mass offset is taken as is, with no clamping.
            p.centerOfMassOffset = new Vector3(d.comX, d.comY, d.comZ);
            p.overrideInertiaTensor = d.overrideInertia;
            p.inertiaTensor = new Vector3(Mathf.Max(1e-5f, d.inX), Mathf.Max(1e-5f, d.inY), Mathf.Max(1e-5f, d.inZ));
            p.linearDamping = Mathf.Max(0f, d.linearDamping);
            p.angularDamping = Mathf.Max(0f, d.angularDamping);
            p.maxAngularVelocity = Mathf.Max(1f, d.maxAngularVelocity);
            p.solverIterations = Mathf.Max(1, d.solverIterations);
            p.solverVelocityIterations = Mathf.Max(1, d.solverVelocityIterations);
            p.sleepThreshold = Mathf.Max(0f, d.sleepThreshold);
            p.maxDepenetrationVelocity = Mathf.Max(0.1f, d.maxDepenetrationVelocity);
            p.dynamicFriction = Mathf.Clamp01(d.dynamicFriction);
            p.staticFriction = Mathf.Clamp01(d.staticFriction);
            p.bounciness = Mathf.Clamp01(d.bounciness);
            p.frictionCombine = ParseCombine(d.frictionCombine);
            p.bounceCombine = ParseCombine(d.bounceCombine);
            p.baseStability = Mathf.Max(0.01f, d.baseStability);
            // Always a fresh list, so modifiers is never null even when the data has none.
            p.modifiers = new List<TorneRex.Data.IPogPhysicsModifier>();
            if (d.modifiers != null)
                foreach (var m in d.modifiers)
                {
                    var mod = TorneRex.Data.ModifierRegistry.Create(m.key, m.value);
                    // Entries for which ModifierRegistry.Create returns null are dropped rather
                    // than stored as nulls.
                    if (mod != null) p.modifiers.Add(mod);
                }
            // An unparsable or missing colour falls back to yellow face-up and blue face-down.
            if (!ColorUtility.TryParseHtmlString(d.faceUpColor ?? "", out p.faceUpColor)) p.faceUpColor = new Color(0.95f, 0.85f, 0.2f);
            if (!ColorUtility.TryParseHtmlString(d.faceDownColor ?? "", out p.faceDownColor)) p.faceDownColor = new Color(0.2f, 0.3f, 0.5f);
            return p;
        }

        private static TorneRex.Data.PogRarity ParseRarity(string s)
            => System.Enum.TryParse(s, true, out TorneRex.Data.PogRarity r) ? r : TorneRex.Data.PogRarity.Common;

        /// <summary>
        /// Unknown or null combine strings fall back to Average.
        /// </summary>
        private static PhysicsMaterialCombine ParseCombine(string s)
            => System.Enum.TryParse(s, true, out PhysicsMaterialCombine c) ? c : PhysicsMaterialCombine.Average;

        /// <summary>
        /// Destroy the owned runtime ScriptableObjects. Call only when no sim/playback can still read them.
        /// </summary>
        public void Dispose()
        {
            // In play mode Object.Destroy is used and takes effect at the end of the frame.
            // Outside play mode, where Destroy is not allowed, DestroyImmediate is used.
            foreach (var p in _owned)
            {
                // Unity's == null is also true for objects already destroyed, so those are
                // skipped.
                if (p == null) continue;
                if (Application.isPlaying) Object.Destroy(p);
                else Object.DestroyImmediate(p);
            }
            foreach (var s in _ownedSlammers)
            {
                if (s == null) continue;
                if (Application.isPlaying) Object.Destroy(s);
                else Object.DestroyImmediate(s);
            }
            // Clearing every table makes a second Dispose a no-op. For a GameConfig-built catalog
            // this clearing is all Dispose does.
            _owned.Clear();
            _ownedSlammers.Clear();
            _defs.Clear();
            _slammers.Clear();
            _art.Clear();
            _sets.Clear();
        }
    }

    // ----------------------------------------------------------- STORED catalog DTOs
    // lowerCamel keys match the catalog JSON.

    [System.Serializable] public class ModData { public string key; public float value; }

    /// <summary>
    /// Copied into Sets unchanged, with no validation.
    /// </summary>
    [System.Serializable] public class SetData
    {
        public string id, name, description;
        public int releaseVersion;
        public string iconArtHash;
    }

    /// <summary>
    /// Raw values as stored. Build clamps them, so out-of-range numbers here are tolerated.
    /// </summary>
    [System.Serializable] public class PogDefData
    {
        public string id, setId, displayName, rarity;
        public float spawnWeight;
        public float radius, thickness, mass, comX, comY, comZ;
        public bool overrideInertia;
        public float inX, inY, inZ;
        public float linearDamping, angularDamping, maxAngularVelocity;
        public int solverIterations, solverVelocityIterations;
        public float sleepThreshold, maxDepenetrationVelocity;
        public float dynamicFriction, staticFriction, bounciness;
        public string frictionCombine, bounceCombine;
        public float baseStability;
        public ModData[] modifiers;
        public string frontArtHash, faceUpColor, faceDownColor;
        public int defVersion;
    }

    [System.Serializable] public class SlammerDefData
    {
        public string id, displayName, material, rarity;
        public float spawnWeight;
        public float radius, thickness, mass;
        public bool overrideInertia;
        public float inX, inY, inZ;
        public float linearDamping, angularDamping, maxAngularVelocity;
        public int solverIterations, solverVelocityIterations;
        public float sleepThreshold, maxDepenetrationVelocity;
        public float dynamicFriction, staticFriction, bounciness;
        public string frictionCombine, bounceCombine;
        public float curlAuthority, backSideAuthority, baseImpactMultiplier;
        public string frontArtHash, colorHex;
        public int defVersion;
    }

    /// <summary>
    /// A null array here is treated as empty by FromCatalogData.
    /// </summary>
    [System.Serializable] public class CatalogData
    {
        public int version;
        public SetData[] sets;
        public PogDefData[] defs;
        public SlammerDefData[] slammers;
    }
}
