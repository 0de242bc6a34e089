/*
 * Decides when the physics world has come to rest after Begin. Each Tick adds dt and counts
 * consecutive ticks on which world.AllResting reports true. Enough ticks in a row, or reaching the
 * timeout, ends the wait. On timeout it logs the fastest linear and angular speeds and puts every
 * body to sleep. Tick returns true once per Begin, because it clears Active.
 */
using TorneRex.Physics;
using UnityEngine;

namespace TorneRex.Gameplay
{
    public sealed class RestStateDetector
    {
        private int _stillSteps;

        public bool Settled { get; private set; }
        public float Elapsed { get; private set; }
        public bool Active { get; private set; }

        public void Begin()
        {
            Settled = false;
            Active = true;
            _stillSteps = 0;
            Elapsed = 0f;
        }

        public bool Tick(IPhysicsWorld world, in TorneRex.Core.RestThresholds t, float dt)
        {
            if (!Active || world == null)
            {
                return false;
            }

            Elapsed += dt;
            // Any non-resting tick restarts the count: resting, resting, moving, resting leaves it
            // at 1.
            _stillSteps = world.AllResting(in t) ? _stillSteps + 1 : 0;
            var timedOut = Elapsed >= t.timeoutSeconds;
            if (_stillSteps >= t.holdSteps || timedOut)
            {
                if (timedOut)
                {
                    var bodies = world.Bodies;
                    var maxLin = 0f;
                    var maxAng = 0f;
                    for (var i = 0; i < bodies.Count; i++)
                    {
                        maxLin = Mathf.Max(maxLin, bodies[i].LinearVelocity.magnitude);
                        maxAng = Mathf.Max(maxAng, bodies[i].AngularVelocity.magnitude);
                    }

                    Debug.Log($"[TorneRex] rest timeout — maxLin {maxLin:0.00} m/s, maxAng {maxAng:0.00} rad/s (bodies {bodies.Count})");
                    // Forcing sleep on timeout means bodies still moving stop where they are.
                    for (var i = 0; i < bodies.Count; i++)
                    {
                        bodies[i].Sleep();
                    }
                }

                Active = false;
                Settled = true;
                return true;
            }

            return false;
        }
    }
}
