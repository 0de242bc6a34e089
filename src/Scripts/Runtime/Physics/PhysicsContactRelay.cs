/*
 * On each collision start, averages the contact points and normals, finds the other collider's
 * actor body, and raises Impacted with an ImpactEvent. SelfBody is null until someone sets it.
 */
using System;
using UnityEngine;

namespace TorneRex.Physics
{
    /// <summary>Forwards Unity collision callbacks to an IPhysicsBody as an ImpactEvent.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class PhysicsContactRelay : MonoBehaviour
    {
        public IPhysicsBody SelfBody { get; set; }
        public event Action<ImpactEvent> Impacted;

        // Arithmetic mean of the contact points plus the averaged contact normal.
        private void OnCollisionEnter(Collision c)
        {
            int n = c.contactCount;
            if (n <= 0) return;

            Vector3 pSum = Vector3.zero, nSum = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                var cp = c.GetContact(i);
                pSum += cp.point; nSum += cp.normal;
            }
            var mean  = pSum / n;
            // Opposing normals can cancel to near zero; up is used then instead of normalizing
            // noise.
            var avgN  = nSum.sqrMagnitude > 1e-8f ? nSum.normalized : Vector3.up;

            IPhysicsBody other = null;
            // Searches the collider's object and its parents. Colliders without an actor leave the
            // other body null.
            var otherActor = c.collider.GetComponentInParent<IPhysicsActor>();
            if (otherActor != null) { other = otherActor.Body; }

            var ev = new ImpactEvent(SelfBody, c.collider, other, mean, avgN, c.relativeVelocity, c.impulse, n);
            Impacted?.Invoke(ev);
        }
    }
}
