using UnityEngine;

namespace TorneRex.Physics
{
    /// <summary>
    /// Applies the global physics settings at startup: gravity, a 90 Hz fixed timestep (thin-disc
    /// stability), the fixed-timestep catch-up cap, solver iterations, max angular speed and bounce threshold.
    /// </summary>
    [DefaultExecutionOrder(-1000)] // run before any other script that might poke physics
    public sealed class PhysicsBootstrap : MonoBehaviour
    {
        [Header("Global PhysX tuning (mirrors ProjectSettings)")]
        [SerializeField] private float gravityY = -25f;
        /// <summary>
        /// 1/90 s is about 11.1 ms per fixed step.
        /// </summary>
        [SerializeField] private float fixedTimestep = 1f / 90f;
        /// <summary>
        /// 0.1 / (1/90) allows at most 9 fixed steps per frame.
        /// </summary>
        [SerializeField] private float maximumDeltaTime = 0.1f; // Unity fixed-timestep accumulation cap
        [SerializeField] private int solverIterations = 8;
        [SerializeField] private int solverVelocityIterations = 2;
        [SerializeField] private float defaultMaxAngularSpeed = 100f;
        [SerializeField] private float bounceThreshold = 3f;

        private void Awake()
        {
            // Keep simulating without window focus.
            Application.runInBackground = true;

            // -25 is stronger than Earth's 9.81, so things fall and settle faster.
            UnityEngine.Physics.gravity = new Vector3(0f, gravityY, 0f);
            Time.fixedDeltaTime = fixedTimestep;
            // Caps how much time a stalled frame may catch up on in fixed steps.
            Time.maximumDeltaTime = maximumDeltaTime;

            // These are only defaults. PhysXBody.Configure sets solver iterations per body.
            UnityEngine.Physics.defaultSolverIterations = solverIterations;
            UnityEngine.Physics.defaultSolverVelocityIterations = solverVelocityIterations;
            UnityEngine.Physics.defaultMaxAngularSpeed = defaultMaxAngularSpeed;
            UnityEngine.Physics.bounceThreshold = bounceThreshold;
        }

        /// <summary>Sets the global time scale (clamped at zero).</summary>
        public void SetTimeScale(float scale) => Time.timeScale = Mathf.Max(0f, scale);
    }
}
