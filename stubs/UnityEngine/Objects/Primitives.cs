// Stand-in for the Unity engine: GameObject.CreatePrimitive — the engine's primitive shapes
// (sizes and colliders as the engine makes them) with a default material.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        static Material s_Default;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = MakeMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_Default == null) s_Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>().height = 2f; break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        static Mesh MakeMesh(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Quad:
                    // 1x1 in the XY plane, facing -z
                    v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) });
                    for (int i = 0; i < 4; i++) n.Add(Vector3.back);
                    uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
                    t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                case PrimitiveType.Plane:
                    // 10x10 in the XZ plane, 10x10 cells, facing up
                    for (int z = 0; z <= 10; z++)
                        for (int x = 0; x <= 10; x++)
                        {
                            v.Add(new Vector3(5f - x, 0f, 5f - z));
                            n.Add(Vector3.up);
                            uv.Add(new Vector2(x / 10f, z / 10f));
                        }
                    for (int z = 0; z < 10; z++)
                        for (int x = 0; x < 10; x++)
                        {
                            int a = z * 11 + x, b = a + 1, c = a + 11, d = c + 1;
                            t.AddRange(new[] { a, b, c, b, d, c });
                        }
                    break;
                case PrimitiveType.Cube:
                    {
                        Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, -Vector3.right };
                        foreach (var f in dirs)
                        {
                            Vector3 u = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                            Vector3 r = Vector3.Cross(u, f);
                            int s = v.Count;
                            v.Add((f - r - u) * 0.5f); v.Add((f + r - u) * 0.5f); v.Add((f - r + u) * 0.5f); v.Add((f + r + u) * 0.5f);
                            for (int i = 0; i < 4; i++) n.Add(f);
                            uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
                            t.AddRange(new[] { s, s + 1, s + 3, s, s + 3, s + 2 });
                        }
                    }
                    break;
                default:
                    {
                        // sphere (radius 0.5), or capsule/cylinder (radius 0.5, height 2) as a stretched sphere
                        float stretch = type == PrimitiveType.Sphere ? 0f : 0.5f;
                        // The sphere and capsule are built from 13 rows of 17 vertices (221 in
                        // all, 384 triangles), coarser than the engine's own sphere mesh, so
                        // vertex and triangle counts read from these meshes differ from the
                        // engine's.
                        const int rings = 12, segs = 16;
                        for (int i = 0; i <= rings; i++)
                        {
                            float phi = Mathf.PI * i / rings;
                            for (int j = 0; j <= segs; j++)
                            {
                                float th = 2f * Mathf.PI * j / segs;
                                var dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                                var p = dir * 0.5f;
                                // The cylinder therefore comes out with rounded, hemispherical
                                // ends, the same shape as the capsule, whereas the engine's
                                // cylinder mesh is a tube with flat end caps; its collider, a
                                // capsule of height 2, does match the engine's.
                                if (stretch > 0f) p.y += dir.y >= 0f ? stretch : -stretch;
                                v.Add(p);
                                n.Add(dir);
                                uv.Add(new Vector2((float)j / segs, 1f - (float)i / rings));
                            }
                        }
                        for (int i = 0; i < rings; i++)
                            for (int j = 0; j < segs; j++)
                            {
                                int a = i * (segs + 1) + j, b = a + 1, c = a + segs + 1, d = c + 1;
                                t.AddRange(new[] { a, b, c, b, d, c });
                            }
                    }
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.triangles = t.ToArray();
            FixWinding(mesh);
            return mesh;
        }

        // turns every triangle so that its front (clockwise seen from outside) faces along its normals
        static void FixWinding(Mesh mesh)
        {
            var v = mesh.vertices;
            var n = mesh.normals;
            var t = mesh.triangles;
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                Vector3 avg = n[t[i]] + n[t[i + 1]] + n[t[i + 2]];
                if (Vector3.Dot(f, avg) < 0f) { int x = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = x; }
            }
            mesh.triangles = t;
        }
    }
}
