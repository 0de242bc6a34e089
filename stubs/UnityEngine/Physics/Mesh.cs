// Engine stand-in (Unity): Mesh keeps its vertex and triangle data (convex MeshColliders are built from it).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        List<int>[] _triangles = { new List<int>() };
        readonly Dictionary<int, Vector2[]> _uvs = new Dictionary<int, Vector2[]>();
        internal int version;

        public Mesh() { }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; version++; }
        }

        internal Vector3[] RawVertices => _vertices;

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var t in _triangles) all.AddRange(t);
                return all.ToArray();
            }
            set
            {
                // No index is checked against the vertex count and the bounds are left as they
                // were, while Unity refuses indices that point past the vertices and refits the
                // bounds when triangles are assigned.
                _triangles = new[] { value != null ? new List<int>(value) : new List<int>() };
                version++;
            }
        }

        public int subMeshCount
        {
            get => _triangles.Length;
            set
            {
                var n = new List<int>[System.Math.Max(1, value)];
                for (int i = 0; i < n.Length; i++) n[i] = i < _triangles.Length ? _triangles[i] : new List<int>();
                _triangles = n;
            }
        }

        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            // Unity rejects a submesh index at or past subMeshCount with an error; this stub grows
            // subMeshCount to fit it instead, and unlike Unity's SetTriangles it does not
            // recalculate the bounds afterwards.
            if (submesh >= _triangles.Length) subMeshCount = submesh + 1;
            _triangles[submesh] = new List<int>(inTriangles);
            version++;
        }

        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _triangles)
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
    }
}
