/*
 * Turns GLB bytes into a GameObject with one child per mesh primitive, each holding its own Mesh
 * and MeshRenderer. For each primitive it reads the position, normal, UV and index arrays and
 * keeps only the vertices the indices reference. It converts from glTF's right-handed space by
 * negating X and swapping two indices of every triangle, then picks the primitive's material or a
 * shared fallback.
 */
using System.Collections.Generic;
using L2.Data.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace L2.World.Render
{
    /// <summary>
    /// 一个 GLB 静态物件＝一个 GameObject：每个网格的每个 primitive 各成一个子物件，没有骨架。
    /// </summary>
    public static class StaticModel
    {
        public static GameObject Build(byte[] glbBytes, string name)
        {
            GlbFile file = new GlbFile(glbBytes);
            GameObject root = new GameObject(name);
            Material[] mats = ModelMaterials.Build(file, share: false);
            // One spare material is shared by every primitive that lacks a usable material.
            Shader fallback = Shader.Find("L2/CharacterLit") ?? Shader.Find("Standard");
            Material spare = new Material(fallback);

            int count = 0;
            foreach (object m in file.List("meshes"))
            {
                int prim = 0;
                foreach (Dictionary<string, object> p in MiniJson.A(m, "primitives"))
                {
                    Dictionary<string, object> attrs = MiniJson.O(p, "attributes");

                    // GLTF 是右手螺旋，Unity 是左手——X 得翻一下，绕序跟着倒过来
                    float[] pos = file.ReadFloats(MiniJson.I(attrs, "POSITION", -1), ref count);
                    float[] nrm = file.ReadFloats(MiniJson.I(attrs, "NORMAL", -1), ref count);
                    float[] uv = file.ReadFloats(MiniJson.I(attrs, "TEXCOORD_0", -1), ref count);
                    float[] idx = file.ReadFloats(MiniJson.I(p, "indices", -1), ref count);

                    // 只留索引用到的顶点，按第一次出现的顺序重新编号
                    Dictionary<int, int> seen = new Dictionary<int, int>();
                    List<Vector3> verts = new List<Vector3>();
                    List<Vector3> norms = new List<Vector3>();
                    List<Vector2> uvs = new List<Vector2>();
                    int[] tris = new int[idx.Length];
                    for (int i = 0; i < idx.Length; i++)
                    {
                        int k = (int)idx[i];
                        if (!seen.TryGetValue(k, out int v))
                        {
                            v = verts.Count;
                            seen[k] = v;
                            verts.Add(new Vector3(-pos[k * 3], pos[k * 3 + 1], pos[k * 3 + 2]));
                            norms.Add(new Vector3(-nrm[k * 3], nrm[k * 3 + 1], nrm[k * 3 + 2]));
                            // glTF puts the UV origin at the top left and Unity at the bottom
                            // left, so V becomes 1 - v.
                            uvs.Add(new Vector2(uv[k * 2], 1f - uv[k * 2 + 1]));
                        }
                        tris[i] = v;
                    }
                    // Example: the triangle (0, 1, 2) becomes (0, 2, 1).
                    for (int i = 0; i < tris.Length; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);

                    // The primitive's ordinal is appended to the mesh name, so the second
                    // primitive of "Rock" is "Rock#1".
                    Mesh mesh = new Mesh { name = MiniJson.S(m, "name") + "#" + prim };
                    // 16-bit indices cannot address more than 65535 vertices, so larger meshes
                    // switch to 32-bit.
                    if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                    mesh.SetVertices(verts);
                    mesh.SetNormals(norms);
                    mesh.SetUVs(0, uvs);
                    mesh.triangles = tris;
                    mesh.RecalculateBounds();

                    GameObject go = new GameObject(mesh.name);
                    go.transform.SetParent(root.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    int mi = MiniJson.I(p, "material", -1);
                    go.AddComponent<MeshRenderer>().sharedMaterial =
                        mi >= 0 && mi < mats.Length && mats[mi] != null ? mats[mi] : spare;
                    prim++;
                }
            }
            return root;
        }
    }
}
