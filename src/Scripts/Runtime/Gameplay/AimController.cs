using UnityEngine;

namespace TorneRex.Gameplay
{
    /// <summary>Localised aiming: the aim point lives inside the pile footprint (pileCenter ± maxAimRadius).
    /// The pointer ray is intersected with a horizontal plane at height planeY, and the result is clamped
    /// to the aim radius around the pile.</summary>
    public sealed class AimController : MonoBehaviour
    {
        public Camera cam;                          // resolved to Camera.main at runtime if null
        /// World Y of the aim plane.
        public float planeY;
        // World-space radius of the aiming disc around the pile.
        public float maxAimRadius = 6f;
        // Pile center in world space — the aim clamp origin.
        public Vector3 pileCenter = Vector3.zero;

        public Vector3 AimPoint { get; private set; }

        /// <summary>
        /// This bypasses the radius clamp and planeY, so the point is used exactly as given.
        /// </summary>
        public void ForceAim(Vector3 worldPoint) => AimPoint = worldPoint;

        public Vector3 UpdateAim(Vector2 pointer)
        {
            // The camera is looked up again on every call while it is null. With no camera at all,
            // the aim falls back to the pile centre.
            if (cam == null) cam = Camera.main;
            Vector3 target = pileCenter;
            if (cam != null)
            {
                var ray = cam.ScreenPointToRay(pointer);
                var plane = new Plane(Vector3.up, new Vector3(0f, planeY, 0f));
                // If the ray runs parallel to the plane or points away from it, Raycast returns
                // false and the target stays at the pile centre.
                if (plane.Raycast(ray, out float t)) target = ray.GetPoint(t);
            }
            // Clamp the aim point to the pile radius.
            var d = target - pileCenter;
            // The clamp is horizontal only, and the height is replaced by planeY below. For
            // example, radius 6 and an offset of (8, 0, 6), length 10, become (4.8, 0, 3.6).
            d.y = 0f;
            if (d.magnitude > maxAimRadius) d = d.normalized * maxAimRadius;
            AimPoint = new Vector3(pileCenter.x + d.x, planeY, pileCenter.z + d.z);
            return AimPoint;
        }
    }
}
