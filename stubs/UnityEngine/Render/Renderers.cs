// Engine stand-in (Unity): renderers, mesh filter and line renderer (values only).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        /// <summary>
        /// Returns and sets the shared material itself here, unlike Unity, where material gives the
        /// renderer its own copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value != null ? (Material[])value.Clone() : new Material[0]; }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            foreach (var kv in properties.values) copy.values[kv.Key] = kv.Value;
            _blocks[materialIndex] = copy;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (_blocks.TryGetValue(materialIndex, out var b)) foreach (var kv in b.values) dest.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LineTextureMode { Stretch = 0 }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set { var p = new Vector3[Mathf.Max(0, value)]; System.Array.Copy(_positions, p, Mathf.Min(p.Length, _positions.Length)); _positions = p; }
        }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
    }
}
