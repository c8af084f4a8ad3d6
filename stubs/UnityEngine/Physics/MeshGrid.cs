// Stand-in for the Unity engine: a per-mesh grid over the mesh's local x/z extent, so that a ray
// only tests the triangles of the cells it crosses (terrain meshes are large).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal sealed class MeshGrid
    {
        static readonly ConditionalWeakTable<Mesh, MeshGrid> s_Cache = new ConditionalWeakTable<Mesh, MeshGrid>();

        readonly int m_Version;
        readonly float m_X0, m_Z0, m_CellX, m_CellZ;
        readonly int m_NX, m_NZ;
        readonly int[][] m_Cells;   // per cell: triangle numbers (index of the first of its 3 indices / 3)
        internal readonly int[] Tris;
        internal readonly Vector3[] Verts;
        internal readonly Bounds Box;   // of the vertices, grown a little

        MeshGrid(Mesh mesh)
        {
            m_Version = mesh.m_Version;
            Verts = mesh.VerticesInternal;
            var all = new List<int>();
            foreach (var s in mesh.SubMeshesInternal) all.AddRange(s);
            Tris = all.ToArray();
            int triCount = Tris.Length / 3;
            Bounds b = mesh.bounds;
            if (Verts.Length > 0)
            {
                Vector3 lo = Verts[0], hi = Verts[0];
                foreach (var v in Verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
                b.SetMinMax(lo, hi);
            }
            Box = b;
            Box.Expand(1e-3f + b.size.magnitude * 1e-5f);
            int n = Mathf.Clamp((int)Mathf.Sqrt(triCount / 8f), 1, 128);
            m_NX = n; m_NZ = n;
            m_X0 = b.min.x; m_Z0 = b.min.z;
            m_CellX = Mathf.Max(b.size.x / n, 1e-6f);
            m_CellZ = Mathf.Max(b.size.z / n, 1e-6f);
            var lists = new List<int>[n * n];
            for (int t = 0; t < triCount; t++)
            {
                Vector3 a = Verts[Tris[t * 3]], c1 = Verts[Tris[t * 3 + 1]], c2 = Verts[Tris[t * 3 + 2]];
                int x0 = CellX(Mathf.Min(a.x, Mathf.Min(c1.x, c2.x))), x1 = CellX(Mathf.Max(a.x, Mathf.Max(c1.x, c2.x)));
                int z0 = CellZ(Mathf.Min(a.z, Mathf.Min(c1.z, c2.z))), z1 = CellZ(Mathf.Max(a.z, Mathf.Max(c1.z, c2.z)));
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        (lists[z * n + x] ??= new List<int>()).Add(t);
            }
            m_Cells = new int[n * n][];
            for (int i = 0; i < lists.Length; i++) m_Cells[i] = lists[i]?.ToArray() ?? new int[0];
        }

        int CellX(float x) => Mathf.Clamp((int)((x - m_X0) / m_CellX), 0, m_NX - 1);
        int CellZ(float z) => Mathf.Clamp((int)((z - m_Z0) / m_CellZ), 0, m_NZ - 1);

        internal static MeshGrid For(Mesh mesh)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(mesh, out var g) && g.m_Version == mesh.m_Version) return g;
                g = new MeshGrid(mesh);
                s_Cache.AddOrUpdate(mesh, g);
                return g;
            }
        }

        // the triangles of the cells the ray o + t*d crosses for t in [t0, t1], each once, nearest cells first
        internal IEnumerable<int> Candidates(Vector3 o, Vector3 d, float t0, float t1)
        {
            var seen = new HashSet<int>();
            Vector3 p0 = o + d * t0, p1 = o + d * t1;
            float dx = p1.x - p0.x, dz = p1.z - p0.z;
            float len = Mathf.Max(Mathf.Abs(dx) / m_CellX, Mathf.Abs(dz) / m_CellZ);
            int steps = Mathf.Clamp(Mathf.CeilToInt(len * 2f) + 1, 1, 4 * (m_NX + m_NZ));
            int lastCell = -1;
            for (int i = 0; i <= steps; i++)
            {
                float f = (float)i / steps;
                float x = p0.x + dx * f, z = p0.z + dz * f;
                int cx = CellX(x), cz = CellZ(z);
                // the cell and its neighbours, so a thin step never skips a corner
                for (int zz = cz - 1; zz <= cz + 1; zz++)
                    for (int xx = cx - 1; xx <= cx + 1; xx++)
                    {
                        if (xx < 0 || zz < 0 || xx >= m_NX || zz >= m_NZ) continue;
                        int cell = zz * m_NX + xx;
                        if (cell == lastCell) continue;
                        foreach (int t in m_Cells[cell])
                            if (seen.Add(t)) yield return t;
                    }
                lastCell = cz * m_NX + cx;
            }
        }
    }
}
