// Stand-in for the Unity engine: mesh data (kept for physics picking and bounds); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Matrix4x4[] m_BindPoses = new Matrix4x4[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Bounds m_Bounds;
        internal int m_Version;

        public Mesh() { base.name = ""; }

        internal override Object CloneAsset()
        {
            var m = new Mesh();
            m.m_Vertices = (Vector3[])m_Vertices.Clone();
            m.m_Normals = (Vector3[])m_Normals.Clone();
            m.m_UV = (Vector2[])m_UV.Clone();
            m.m_Colors = (Color[])m_Colors.Clone();
            m.m_SubMeshes = m_SubMeshes.ConvertAll(s => (int[])s.Clone());
            m.m_BindPoses = (Matrix4x4[])m_BindPoses.Clone();
            m.m_BoneWeights = (BoneWeight[])m_BoneWeights.Clone();
            m.m_Bounds = m_Bounds;
            m.indexFormat = indexFormat;
            return m;
        }

        /// <summary>
        /// The index format is only stored, and vertex and index counts are not limited by it,
        /// whereas in Unity a mesh in UInt16 format cannot take more than 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                m_Version++;
                RecalculateBounds();
            }
        }

        /// <summary>
        /// These setters take arrays of any length, while Unity logs an error and ignores a
        /// normals, uv or colors array whose length differs from the vertex count.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value == null ? new Color[0] : (Color[])value.Clone(); }

        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_BindPoses.Clone(); set => m_BindPoses = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) return;
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                m_Version++;
            }
        }

        // every submesh's triangles, one after the other
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                var t = value == null ? new int[0] : (int[])value.Clone();
                if (!CheckIndices(t)) return;
                m_SubMeshes = new List<int[]> { t };
                m_Version++;
                RecalculateBounds();
            }
        }

        // like the engine: bad indices are logged and the triangles are left as they were
        bool CheckIndices(int[] t)
        {
            if (t.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in t)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + m_Vertices.Length);
                    return false;
                }
            return true;
        }

        internal List<int[]> SubMeshesInternal => m_SubMeshes;
        internal Vector3[] VerticesInternal => m_Vertices;

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());
        // only channel 0 is kept
        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel == 0) uv = uvs;
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            var t = triangles == null ? new int[0] : (int[])triangles.Clone();
            if (!CheckIndices(t)) return;
            m_SubMeshes[submesh] = t;
            m_Version++;
            RecalculateBounds();
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0];
            m_UV = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_BoneWeights = new BoneWeight[0];
            m_Bounds = default;
            m_Version++;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            m_Bounds = b;
        }

        // area-weighted face normals summed per vertex
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var sub in m_SubMeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }
}
