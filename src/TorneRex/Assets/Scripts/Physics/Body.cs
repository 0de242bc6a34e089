using UnityEngine;

namespace TorneRex.Physics
{
    public readonly struct ImpactEvent
    {
        public readonly IPhysicsBody Body;
        public readonly Collider Other;
        public readonly IPhysicsBody OtherBody;
        public readonly Vector3 Point;
        public readonly Vector3 Normal;
        public readonly Vector3 RelativeVelocity;
        public readonly Vector3 Impulse;
        public readonly int ContactCount;

        public ImpactEvent(IPhysicsBody body, Collider other, IPhysicsBody otherBody, Vector3 point, Vector3 normal, Vector3 relativeVelocity, Vector3 impulse, int contactCount)
        {
            Body = body; Other = other; OtherBody = otherBody; Point = point; Normal = normal;
            RelativeVelocity = relativeVelocity; Impulse = impulse; ContactCount = contactCount;
        }
    }
}
