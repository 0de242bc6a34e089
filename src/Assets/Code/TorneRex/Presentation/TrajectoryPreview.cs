using TorneRex.Gameplay;
using UnityEngine;

namespace TorneRex.Presentation
{
    /// <summary>
    /// Physics-forward trajectory preview: the path is integrated by ThrowMath.StepTrajectory
    /// (linear damping + gravity), cut at the first surface it hits, and drawn with a LineRenderer;
    /// a landing marker pins the terminus.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public sealed class TrajectoryPreview : MonoBehaviour
    {
        public Transform landingMarker;
        private LineRenderer _lr;
        /// <summary>
        /// This caps the preview at 160 points whatever step count the caller asks for.
        /// </summary>
        private readonly Vector3[] _buf = new Vector3[160];
        /// <summary>
        /// The buffer is shared by all instances and holds 8 hits. Further hits on a segment are
        /// dropped.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[8];

        private void Awake() => _lr = GetComponent<LineRenderer>();

        /// <summary>Draw the ballistic path; `stopY` is the ground contact height at the terminus rest point.</summary>
        public void Show(Vector3 start, Vector3 v0, float gravityY, float linearDamping,
                         float dt, int steps, float stopY)
        {
            // Show can run before Awake, for example on an inactive object, so fetch the renderer
            // here too.
            if (_lr == null) _lr = GetComponent<LineRenderer>();
            int n = ThrowMath.StepTrajectory(start, v0, gravityY, linearDamping, dt,
                                             Mathf.Min(steps, _buf.Length), stopY, _buf);

            // The curve must stop at the first SURFACE a path segment hits — typically the
            // cap board — not sail through it.
            int hitIdx = -1;
            Vector3 hitPoint = Vector3.zero;
            // Stop at the first segment with any hit. Raycast results are unordered, so the inner
            // loop picks the nearest one.
            for (int i = 0; i < n - 1 && hitIdx < 0; i++)
            {
                Vector3 a = _buf[i], d = _buf[i + 1] - a;
                float len = d.magnitude;
                // Skip zero-length segments, which also avoids dividing by zero below.
                if (len < 1e-5f) continue;
                Vector3 dir = d / len;
                int count = UnityEngine.Physics.RaycastNonAlloc(a, dir, _hits, len, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                for (int h = 0; h < count; h++)
                {
                    Collider col = _hits[h].collider;
                    if (col == null) continue;
                    if (col.GetComponentInParent<Slammer>() != null) continue;   // our own slammer
                    if (_hits[h].distance < best) { best = _hits[h].distance; hitPoint = _hits[h].point; hitIdx = i; }
                }
            }

            int drawn;
            Vector3 term;
            if (hitIdx >= 0)
            {
                // Keep points 0..hitIdx plus the hit point. For a hit between points 3 and 4, that
                // is 5 positions.
                drawn = hitIdx + 2;
                _lr.positionCount = drawn;
                for (int i = 0; i <= hitIdx; i++) _lr.SetPosition(i, _buf[i]);
                _lr.SetPosition(drawn - 1, hitPoint);
                term = hitPoint;
            }
            else
            {
                drawn = n;
                _lr.positionCount = n;
                for (int i = 0; i < n; i++) _lr.SetPosition(i, _buf[i]);
                term = n > 0 ? _buf[n - 1] : start;
            }

            // n can be 0, in which case both the line and the marker are hidden.
            _lr.enabled = drawn > 0;
            if (landingMarker != null)
            {
                landingMarker.gameObject.SetActive(drawn > 0);
                // Marker pins the real terminus.
                if (drawn > 0) landingMarker.position = term + Vector3.up * 0.02f;
            }
        }
        public void Hide()
        {
            if (_lr != null) _lr.enabled = false;
            if (landingMarker != null) landingMarker.gameObject.SetActive(false);
        }
    }
}
