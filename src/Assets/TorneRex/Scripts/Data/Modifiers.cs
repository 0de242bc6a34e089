/*
 * Each modifier has two hooks: Apply edits the body's setup, and OnImpact runs on each impact.
 * Heavy and Wobble act only in Apply, and Bouncy acts only in OnImpact.
 */
using System;
using TorneRex.Physics;
using UnityEngine;

namespace TorneRex.Data
{
    /// <summary>Polymorphic pog physics modifier, stored via [SerializeReference] in PogDefinition.</summary>
    public interface IPogPhysicsModifier
    {
        void Apply(TorneRex.Physics.IPhysicsBody body);
        void OnImpact(in ImpactEvent e, TorneRex.Physics.IPhysicsBody body);
    }

    /// <summary>Concrete modifiers.</summary>
    [Serializable]
    public sealed class HeavyModifier : IPogPhysicsModifier
    {
        [Tooltip("Multiplies the pog's mass.")] public float massMultiplier = 2f;
        /// <summary>
        /// The floor of 0.01 stops zero or negative values from erasing or inverting the mass. For
        /// example, 2 on a 0.05 mass gives 0.1, and every further Apply multiplies the mass again.
        /// </summary>
        public void Apply(TorneRex.Physics.IPhysicsBody body) { body.Mass *= Mathf.Max(0.01f, massMultiplier); }
        public void OnImpact(in ImpactEvent e, TorneRex.Physics.IPhysicsBody body) { }
    }

    [Serializable]
    public sealed class WobbleModifier : IPogPhysicsModifier
    {
        [Tooltip("Extra in-plane COM offset (sim units). Keep small (<= 0.04).")]
        public float extraComOffset = 0.03f;
        /// <summary>
        /// CenterOfMass is a struct property, so the code reads it, shifts local X, and writes it
        /// back.
        /// </summary>
        public void Apply(TorneRex.Physics.IPhysicsBody body) { var c = body.CenterOfMass; c.x += extraComOffset; body.CenterOfMass = c; }
        public void OnImpact(in ImpactEvent e, TorneRex.Physics.IPhysicsBody body) { }
    }

    [Serializable]
    public sealed class BouncyModifier : IPogPhysicsModifier
    {
        [Tooltip("Upward pop impulse (multiplied by mass) added on each impact.")]
        public float popImpulse = 0.8f;
        public void Apply(TorneRex.Physics.IPhysicsBody body) { }
        public void OnImpact(in ImpactEvent e, TorneRex.Physics.IPhysicsBody body)
        {
            // Scaling by mass makes the upward speed change equal to popImpulse whatever the pog
            // weighs.
            body.AddForce(Vector3.up * (popImpulse * body.Mass), ForceMode.Impulse);
        }
    }
}
