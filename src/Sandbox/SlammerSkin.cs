using UnityEngine;

namespace TorneRex.Gameplay
{
    /// <summary>
    /// Visual skin for a slammer: a lathed disc mesh with three submeshes — top face, bottom face,
    /// radial rim. An optional texture in Resources at UI/slammer_face lights up the face; without it
    /// the face keeps a flat color.
    /// </summary>
    public static class SlammerSkin
    {
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        private static Texture2D _face;
        /// <summary>
        /// _tried limits the Resources.Load to one attempt, even when the texture is absent.
        /// </summary>
        private static bool _tried;

        public static Texture2D Face
        {
            get
            {
                if (_face == null && !_tried) { _tried = true; _face = Resources.Load<Texture2D>("UI/slammer_face"); }
                return _face;
            }
        }

        public static Mesh Mesh(int sides, float radius, float thickness) => DiscMesh.GetSlammer(sides, radius, thickness);

        /// <summary>
        /// The skin's materials — [0] and [1] the shared face material (top and bottom submeshes), [2] rim —
        /// face and rim each their own instance of the given lit shader. The face uses the face texture
        /// when present, otherwise the rim color.
        /// </summary>
        public static Material[] Materials(Shader lit, Color rimColor)
        {
            Material face = new Material(lit);
            // A white tint leaves the face texture unaltered.
            if (Face != null) { face.SetTexture(BaseMap, Face); face.SetColor(BaseColor, Color.white); }
            else face.SetColor(BaseColor, rimColor);
            Material rim = new Material(lit);
            // The rim is 55% of the given colour. For example, (0.85, 0.12, 0.12) becomes about
            // (0.47, 0.07, 0.07).
            rim.SetColor(BaseColor, new Color(rimColor.r, rimColor.g, rimColor.b) * 0.55f);
            // One face instance serves both face submeshes, so changing it changes top and bottom
            // together.
            return new[] { face, face, rim };
        }

        /// <summary>Retint the rim submesh (submesh 2).</summary>
        public static void TintRim(Material rim, Color rimColor)
        {
            // Same darkening as Materials, so a retint matches the initial rim.
            if (rim != null) rim.SetColor(BaseColor, new Color(rimColor.r, rimColor.g, rimColor.b) * 0.55f);
        }
    }
}
