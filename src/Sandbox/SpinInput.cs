/*
 * Accumulates throw spin from held keys each frame. The click offset is clamped inside the unit
 * circle and curl to −1..1. ResetSpin clears both, and SetSpinForTest applies the same clamps.
 */
using UnityEngine;
using TorneRex.Input;

namespace TorneRex.Gameplay
{
    /// <summary>
    /// Throw-spin state driven by held keys: a clamped click offset and a curl value.
    /// </summary>
    public sealed class SpinInput : MonoBehaviour
    {
        [Tooltip("Spin units added per second while a spin key is held (full deflection in ~1/this seconds).")]
        public float keyRate = 1.5f;

        public Vector2 ClickOffset { get; private set; }
        public float CurlInput { get; private set; }
        public bool SpinIsHorizontal { get; private set; } = true;

        public void Tick(PlayerInputRouter input, float dt)
        {
            Vector2 c = ClickOffset;
            // At keyRate 1.5 and dt 0.02, each held key adds 0.03 per frame.
            if (input.SpinRightHeld) c.x += keyRate * dt;
            if (input.SpinLeftHeld)  c.x -= keyRate * dt;
            if (input.SpinUpHeld)    c.y += keyRate * dt;
            if (input.SpinDownHeld)  c.y -= keyRate * dt;
            // Clamps the length, not each axis, so holding two keys tops out near (0.707, 0.707).
            ClickOffset = Vector2.ClampMagnitude(c, 1f);

            float k = CurlInput;
            if (input.CurlRightHeld) k += keyRate * dt;
            if (input.CurlLeftHeld)  k -= keyRate * dt;
            CurlInput = Mathf.Clamp(k, -1f, 1f);
        }

        public void ResetSpin() { ClickOffset = Vector2.zero; CurlInput = 0f; }

        /// <summary>Test/eval hook: set a specific spin profile without input keys.</summary>
        public void SetSpinForTest(Vector2 clickOffset, float curl)
        {
            ClickOffset = Vector2.ClampMagnitude(clickOffset, 1f);
            CurlInput = Mathf.Clamp(curl, -1f, 1f);
        }
    }
}
