using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace L2.Actor.Tests
{
    /// <summary>
    /// Writes a tiny skinned glTF binary: a root, one bone (the right-hand weapon bone), one
    /// triangle bound to it, and one half-second bone-translation animation per clip name.
    /// </summary>
    static class Glb
    {
        public static byte[] Rig(params string[] clips) => Part("body", clips);

        /// <summary>The same, with the triangle's mesh named part.</summary>
        public static byte[] Part(string part, params string[] clips)
        {
            var bin = new MemoryStream();
            var views = new List<string>();
            var accessors = new List<string>();
            int Add(byte[] data, int count, string type, int componentType)
            {
                while (bin.Length % 4 != 0) bin.WriteByte(0);
                views.Add($"{{\"buffer\":0,\"byteOffset\":{bin.Length},\"byteLength\":{data.Length}}}");
                bin.Write(data, 0, data.Length);
                accessors.Add($"{{\"bufferView\":{views.Count - 1},\"componentType\":{componentType},\"count\":{count},\"type\":\"{type}\"}}");
                return accessors.Count - 1;
            }
            int Floats(string type, int per, params float[] v)
            {
                var b = new byte[v.Length * 4];
                Buffer.BlockCopy(v, 0, b, 0, b.Length);
                return Add(b, v.Length / per, type, 5126);
            }
            int pos = Floats("VEC3", 3, 0, 0, 0, 10, 0, 0, 0, 10, 0);
            int nrm = Floats("VEC3", 3, 0, 0, 1, 0, 0, 1, 0, 0, 1);
            int uv = Floats("VEC2", 2, 0, 0, 1, 0, 0, 1);
            int joints = Add(new byte[12], 3, "VEC4", 5121);
            int weights = Floats("VEC4", 4, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0);
            int idx = Add(new byte[] { 0, 0, 1, 0, 2, 0 }, 3, "SCALAR", 5123);
            var anims = new List<string>();
            foreach (var c in clips)
            {
                int t = Floats("SCALAR", 1, 0f, 0.5f);
                int v = Floats("VEC3", 3, 0, 0, 0, 0, 5, 0);
                anims.Add($"{{\"name\":\"{c}\",\"samplers\":[{{\"input\":{t},\"output\":{v}}}],\"channels\":[{{\"sampler\":0,\"target\":{{\"node\":1,\"path\":\"translation\"}}}}]}}");
            }
            string json = "{\"asset\":{\"version\":\"2.0\"},"
                + $"\"nodes\":[{{\"name\":\"root\",\"children\":[1,2]}},{{\"name\":\"Weapon_R_Bone\",\"translation\":[0,1,0]}},{{\"name\":\"{part}\",\"mesh\":0}}],"
                + "\"skins\":[{\"joints\":[1]}],"
                + $"\"meshes\":[{{\"name\":\"{part}\",\"primitives\":[{{\"attributes\":{{\"POSITION\":{pos},\"NORMAL\":{nrm},\"TEXCOORD_0\":{uv},\"JOINTS_0\":{joints},\"WEIGHTS_0\":{weights}}},\"indices\":{idx}}}]}}],"
                + $"\"animations\":[{string.Join(",", anims)}],"
                + $"\"accessors\":[{string.Join(",", accessors)}],"
                + $"\"bufferViews\":[{string.Join(",", views)}],"
                + $"\"buffers\":[{{\"byteLength\":{bin.Length}}}]}}";
            var j = Encoding.UTF8.GetBytes(json);
            int jl = (j.Length + 3) & ~3, bl = ((int)bin.Length + 3) & ~3;
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + jl + 8 + bl);
            w.Write(jl); w.Write(0x4E4F534A); w.Write(j);
            for (int i = j.Length; i < jl; i++) w.Write((byte)' ');
            w.Write(bl); w.Write(0x004E4942); w.Write(bin.ToArray());
            for (long i = bin.Length; i < bl; i++) w.Write((byte)0);
            return o.ToArray();
        }
    }
}
