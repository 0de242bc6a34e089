using UnityEngine;

namespace TorneRex.Presentation
{
    /// <summary>
    /// The stone plate the pile stands on (its top is the pile's base) and the arena's rim wall. The plate
    /// is view-only unless <see cref="withCollider"/> is set; the rim wall is always solid.
    /// </summary>
    public sealed class PlatformView : MonoBehaviour
    {
        private const float PlateSize = 9f;        // square plate; its corners just reach the rim circle
        private const float PlateThickness = 0.12f;
        private const int RimSegments = 32;
        private const float RimHeight = 1f;
        private const float RimThickness = 0.3f;

        public bool withCollider;

        /// <summary>Lays the plate centred under <paramref name="center"/> with its top face at
        /// <paramref name="surfaceY"/>.</summary>
        public void Place(Vector3 center, float surfaceY)
        {
            var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plate.name = "Plate";
            plate.transform.SetParent(transform, false);
            plate.transform.position = new Vector3(center.x, surfaceY - PlateThickness * 0.5f, center.z);
            plate.transform.localScale = new Vector3(PlateSize, PlateThickness, PlateSize);
            plate.GetComponent<MeshRenderer>().sharedMaterial = StoneMaterial();
            if (!withCollider) Destroy(plate.GetComponent<Collider>());
        }

        /// <summary>Builds a ring of static box colliders standing on <paramref name="y"/> at
        /// <paramref name="radius"/> around <paramref name="center"/>, so a throw stays on the table.</summary>
        public static void BuildRimWall(Transform parent, Vector3 center, float y, float radius)
        {
            var rim = new GameObject("RimWall").transform;
            rim.SetParent(parent, false);
            float ringRadius = radius + RimThickness * 0.5f;
            float segment = 2f * Mathf.PI * ringRadius / RimSegments * 1.05f; // slight overlap, no gaps
            for (int i = 0; i < RimSegments; i++)
            {
                float deg = 360f * i / RimSegments;
                Quaternion rot = Quaternion.Euler(0f, deg, 0f);
                var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "Rim" + i;
                wall.transform.SetParent(rim, false);
                wall.transform.SetPositionAndRotation(
                    new Vector3(center.x, y + RimHeight * 0.5f, center.z) + rot * (Vector3.forward * ringRadius), rot);
                wall.transform.localScale = new Vector3(segment, RimHeight, RimThickness);
            }
        }

        private static Material StoneMaterial()
        {
            Shader s = Shader.Find("Universal Render Pipeline/Lit");
            var m = new Material(s != null ? s : Shader.Find("Standard"));
            var c = new Color(0.45f, 0.44f, 0.42f);
            m.SetColor("_BaseColor", c); m.SetColor("_Color", c);
            return m;
        }
    }
}
