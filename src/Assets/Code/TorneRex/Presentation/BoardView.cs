using UnityEngine;
using TorneRex.Gameplay;

namespace TorneRex.Presentation
{
    /// <summary>
    /// Stack display: draws the start stack from a set of plain meshes on the procedural disc
    /// mesh (face-up / face-down colours). Pure display — it moves no simulated pogs.
    /// </summary>
    public sealed class BoardView : MonoBehaviour
    {
        public float radius = 0.4f, thickness = 0.06f;
        public Color faceUp = new(0.95f, 0.85f, 0.2f), faceDown = new(0.2f, 0.3f, 0.5f);
        /// <summary>
        /// -1 never equals a clamped count, so the first ShowStanding after start or Configure
        /// always rebuilds.
        /// </summary>
        private int _shownCount = -1;
        private Material _upMat, _downMat;

        /// <summary>Set the stack centre and, when positive, the pog radius and thickness.</summary>
        public void Configure(Vector3 center, float r, float t)
        {
            _center = center;
            _shownCount = -1;   // the shown pogs stand at the old place and size
            if (r > 0f) radius = r;
            if (t > 0f) thickness = t;
        }
        private Vector3 _center;

        public void ShowStanding(int count)
        {
            if (count < 0) count = 0;
            if (count == _shownCount) { gameObject.SetActive(true); return; }   // same set: just re-show
            _shownCount = count;
            // Destroy is deferred to the end of the frame, so the old children still exist,
            // alongside the new ones, until then.
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            // Both materials are always made together. Each rebuild replaces them, so the old pair
            // is destroyed rather than leaked.
            if (_upMat != null) { Destroy(_upMat); Destroy(_downMat); }
            _upMat = MakeMat(faceUp); _downMat = MakeMat(faceDown);
            for (int i = 0; i < count; i++)
            {
                var g = new GameObject("StackPog" + i);
                g.transform.SetParent(transform, false);
                g.AddComponent<MeshFilter>().sharedMesh = DiscMesh.Get(48, radius, thickness);
                var mr = g.AddComponent<MeshRenderer>();
                mr.sharedMaterials = new[] { _upMat, _downMat };
                // Vertical symmetry axis: each pog lies flat, stacked tight on thickness.
                g.transform.SetPositionAndRotation(_center + Vector3.up * (thickness * 0.5f + i * thickness),
                                                   Quaternion.identity);
            }
            gameObject.SetActive(true);
        }

        public void Hide() => gameObject.SetActive(false);

        private static Material MakeMat(Color c)
        {
            // Fall back to Standard when URP is absent. Both colour properties are set so either
            // shader picks up the colour.
            Shader s = Shader.Find("Universal Render Pipeline/Lit");
            var m = new Material(s != null ? s : Shader.Find("Standard"));
            m.SetColor("_BaseColor", c); m.SetColor("_Color", c);
            return m;
        }
    }
}
