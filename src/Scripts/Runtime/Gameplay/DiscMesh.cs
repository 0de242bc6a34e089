/*
 * Builds and caches flat n-sided prism meshes centred on the origin, in a two-submesh pog form and
 * a three-submesh slammer form. Each getter clamps the side count, turns the size into an integer
 * key at thousandth precision, and returns the cached mesh for that key if it still exists;
 * otherwise it builds, stores and returns a new one. Both builders emit vertices in the same
 * order: top cap fan, bottom cap fan, then the side band. They differ only in how the triangles
 * are grouped into submeshes. Returned meshes are shared instances, so editing one changes every
 * user of the same key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorneRex.Gameplay
{
    /// <summary>Builds (and caches) an n-gonal prism for the pog body: N sides (6..64), the top cap on
    /// submesh 0, the bottom cap and the side band on submesh 1 — side UVs run 0..1 around at v=0 (bottom)
    /// and v=1 (top) so a tiled texture reads as a continuous horizontal strip.</summary>
    public static class DiscMesh
    {
        /// <summary>
        /// Keyed by side count plus radius and thickness scaled by 1000 and rounded, so float noise
        /// below a thousandth maps to one entry.
        /// </summary>
        static readonly Dictionary<(int sides, int rScaled, int tScaled), Mesh> Cache = new();

        public static Mesh Get(int sides, float radius, float thickness)
        {
            sides = Mathf.Clamp(sides, 6, 64);
            // Example: radius 0.5 and 0.5004 both give 500, so the second call gets the mesh built
            // at radius 0.5. Sides 3 is stored under key 6, the same as sides 6.
            var key = (sides, Mathf.RoundToInt(radius * 1000f), Mathf.RoundToInt(thickness * 1000f));
            // Unity's overloaded null check treats a destroyed Mesh as null, so a destroyed cached
            // entry is rebuilt and overwritten instead of being returned.
            if (Cache.TryGetValue(key, out var m) && m != null) return m;
            var mesh = Build(sides, radius, thickness);
            Cache[key] = mesh;
            return mesh;
        }

        static Mesh Build(int sides, float radius, float thickness)
        {
            // Half thickness, so the body spans y = -h to +h around its centre.
            float h = thickness * 0.5f;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var capTris = new List<int>();
            var sideTris = new List<int>();

            // Top cap (normal +Y): center at 0.5,0.5.
            int capTopCenter = verts.Count;
            verts.Add(new Vector3(0f, h, 0f)); uvs.Add(new Vector2(.5f, .5f));
            // The ring holds one vertex per side at angle 2πi/sides. Its UV maps (cos, sin) from
            // -1..1 into the 0..1 square, so a square texture fills the cap.
            int capTopRing = verts.Count;
            for (int i = 0; i < sides; i++)
            {
                float a = 2f * Mathf.PI * i / sides;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                verts.Add(new Vector3(cx * radius, h, cz * radius));
                uvs.Add(new Vector2(.5f + .5f * cx, .5f + .5f * cz));
            }
            for (int i = 0; i < sides; i++)
            {
                int i2 = (i + 1) % sides;
                // Fan order is centre, next, current, which is the reverse of the bottom cap's
                // order, so the top faces +Y. The modulo closes the last triangle back to ring
                // vertex 0.
                capTris.Add(capTopCenter); capTris.Add(capTopRing + i2); capTris.Add(capTopRing + i);
            }

            // Bottom cap (normal -Y): center 0.5,0.5, winding reversed so it faces DOWN; shares submesh 1.
            int capBotCenter = verts.Count;
            verts.Add(new Vector3(0f, -h, 0f)); uvs.Add(new Vector2(.5f, .5f));
            int capBotRing = verts.Count;
            for (int i = 0; i < sides; i++)
            {
                float a = 2f * Mathf.PI * i / sides;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                verts.Add(new Vector3(cx * radius, -h, cz * radius));
                // The u coordinate is mirrored relative to the top cap, so an image on the bottom
                // is not shown mirrored when seen from below.
                uvs.Add(new Vector2(.5f - .5f * cx, .5f + .5f * cz));
            }
            for (int i = 0; i < sides; i++)
            {
                int i2 = (i + 1) % sides;
                // The bottom cap goes into the side submesh, so cap and band share material slot
                // 1.
                sideTris.Add(capBotCenter); sideTris.Add(capBotRing + i); sideTris.Add(capBotRing + i2);
            }

            // Sides: duplicated top + bottom ring (own cylindrical-wrap UVs), two tris per edge.
            int topStart = verts.Count, botStart = topStart + sides + 1;
            // Each side ring has sides+1 vertices. The last one reuses angle 0 through i % sides
            // but gets u = 1, so u runs 0 to 1 without jumping back to 0 on the final quad. For
            // sides 6, u runs 0, 1/6 … 1. These are separate from the cap rings, so cap and band
            // normals are computed independently. The total vertex count is 4·sides+4, which is
            // 260 at most.
            for (int i = 0; i <= sides; i++)
            {
                float a = 2f * Mathf.PI * (i % sides) / sides;
                verts.Add(new Vector3(Mathf.Cos(a) * radius, h, Mathf.Sin(a) * radius));
                uvs.Add(new Vector2((float)i / sides, 1f));
            }
            for (int i = 0; i <= sides; i++)
            {
                float a = 2f * Mathf.PI * (i % sides) / sides;
                verts.Add(new Vector3(Mathf.Cos(a) * radius, -h, Mathf.Sin(a) * radius));
                uvs.Add(new Vector2((float)i / sides, 0f));
            }
            // botStart is topStart + sides + 1 because the top band ring has sides+1 vertices.
            // Each edge i spans columns i and i+1, and the extra seam vertex keeps i+1 in range.
            for (int i = 0; i < sides; i++)
            {
                int ti = topStart + i, tj = topStart + i + 1;
                int bi = botStart + i, bj = botStart + i + 1;
                // Two triangles split the quad between columns i and i+1: top-i, top-next,
                // bottom-i, then bottom-i, top-next, bottom-next.
                sideTris.Add(ti); sideTris.Add(tj); sideTris.Add(bi);
                sideTris.Add(bi); sideTris.Add(tj); sideTris.Add(bj);
            }

            // The name uses the same thousandth precision as the cache key.
            var mesh = new Mesh { name = $"Disc_{sides}_{radius:0.###}_{thickness:0.###}" };
            // Vertices go in before the triangles, so the triangle indices are checked against an
            // existing vertex array.
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            // The submesh count must be raised before SetTriangles targets index 1.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(capTris, 0);
            mesh.SetTriangles(sideTris, 1);
            // Normals come from the triangles, so they follow the winding chosen above.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ── Slammer ───────────────────────────────────────────────────────────
        // Same n-gonal prism; submesh 0 = top cap, 1 = bottom cap, 2 = side band.
        static readonly Dictionary<(int sides, int rScaled, int tScaled), Mesh> SlammerCache = new();

        /// <summary>
        /// This cache is separate from the pog cache, so equal keys never return a mesh with the
        /// wrong submesh layout.
        /// </summary>
        public static Mesh GetSlammer(int sides, float radius, float thickness)
        {
            sides = Mathf.Clamp(sides, 6, 64);
            var key = (sides, Mathf.RoundToInt(radius * 1000f), Mathf.RoundToInt(thickness * 1000f));
            if (SlammerCache.TryGetValue(key, out var m) && m != null) return m;
            var mesh = BuildSlammer(sides, radius, thickness);
            SlammerCache[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Geometry and UVs match Build. Only the bottom cap triangles are split into their own
        /// list.
        /// </summary>
        static Mesh BuildSlammer(int sides, float radius, float thickness)
        {
            float h = thickness * 0.5f;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var capTris = new List<int>();
            var botTris = new List<int>();
            var sideTris = new List<int>();

            // Top cap (+Y) ring: center + ring.
            int capTopCenter = verts.Count;
            verts.Add(new Vector3(0f, h, 0f)); uvs.Add(new Vector2(.5f, .5f));
            int capTopRing = verts.Count;
            for (int i = 0; i < sides; i++)
            {
                float a = 2f * Mathf.PI * i / sides;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                verts.Add(new Vector3(cx * radius, h, cz * radius));
                uvs.Add(new Vector2(.5f + .5f * cx, .5f + .5f * cz));
            }
            for (int i = 0; i < sides; i++)
            {
                int i2 = (i + 1) % sides;
                capTris.Add(capTopCenter); capTris.Add(capTopRing + i2); capTris.Add(capTopRing + i);
            }

            // Bottom cap (-Y), same winding as the pog's so it faces DOWN.
            int capBotCenter = verts.Count;
            verts.Add(new Vector3(0f, -h, 0f)); uvs.Add(new Vector2(.5f, .5f));
            int capBotRing = verts.Count;
            for (int i = 0; i < sides; i++)
            {
                float a = 2f * Mathf.PI * i / sides;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                verts.Add(new Vector3(cx * radius, -h, cz * radius));
                uvs.Add(new Vector2(.5f - .5f * cx, .5f + .5f * cz));
            }
            for (int i = 0; i < sides; i++)
            {
                int i2 = (i + 1) % sides;
                botTris.Add(capBotCenter); botTris.Add(capBotRing + i); botTris.Add(capBotRing + i2);
            }

            // Outer side: vertical strip top-ring → bottom-ring, exactly the pog's.
            int topStart = verts.Count, botStart = topStart + sides + 1;
            for (int i = 0; i <= sides; i++)
            {
                float a = 2f * Mathf.PI * (i % sides) / sides;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                verts.Add(new Vector3(cx * radius, h, cz * radius));
                uvs.Add(new Vector2((float)i / sides, 1f));
            }
            for (int i = 0; i <= sides; i++)
            {
                float a = 2f * Mathf.PI * (i % sides) / sides;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                verts.Add(new Vector3(cx * radius, -h, cz * radius));
                uvs.Add(new Vector2((float)i / sides, 0f));
            }
            for (int i = 0; i < sides; i++)
            {
                int ti = topStart + i, tj = topStart + i + 1;
                int bi = botStart + i, bj = botStart + i + 1;
                sideTris.Add(ti); sideTris.Add(tj); sideTris.Add(bi);
                sideTris.Add(bi); sideTris.Add(tj); sideTris.Add(bj);
            }

            var mesh = new Mesh { name = $"Slammer_{sides}_{radius:0.###}_{thickness:0.###}" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            // Three slots: top cap, bottom cap, side band. A renderer needs three materials to
            // draw them all.
            mesh.subMeshCount = 3;
            mesh.SetTriangles(capTris, 0);
            mesh.SetTriangles(botTris, 1);
            mesh.SetTriangles(sideTris, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
