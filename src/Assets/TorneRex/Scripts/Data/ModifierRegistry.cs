using TorneRex.Physics;
using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>Builds a runtime <see cref="IPogPhysicsModifier"/> from a flat (key, value) pair — the wire-safe
    /// representation of the [SerializeReference] list. One value knob per modifier keeps the entry flat. Unknown
    /// keys -> null + a warning, so a def authored with a newer modifier PLAYS (minus the modifier) instead of
    /// failing.</summary>
    public static class ModifierRegistry
    {
        public static IPogPhysicsModifier Create(string key, float value)
        {
            // Keys are trimmed and lower-cased, so " Heavy " and "HEAVY" both match; a null key
            // becomes empty and returns null with no warning.
            switch ((key ?? "").Trim().ToLowerInvariant())
            {
                case "heavy":   return new HeavyModifier { massMultiplier = value };
                case "wobble":  return new WobbleModifier { extraComOffset = value };
                case "bouncy":  return new BouncyModifier { popImpulse = value };
                case "":
                case "none":    return null;
                default:
                    // Logs the key as received, before trimming, so stray whitespace or casing
                    // stays visible.
                    Debug.LogWarning("[TorneRex][ModifierRegistry] unknown modifier key '" + key
                                     + "' — ignored (needs a code update)");
                    return null;
            }
        }
    }
}
