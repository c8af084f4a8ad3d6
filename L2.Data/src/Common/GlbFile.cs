using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace L2.Data.Common
{
    /// <summary>
    /// 二进位 glTF 2.0（.glb）的读取器：只读 JSON 与 BIN 两块、按 accessor 取原始数值，
    /// 不做座标转换、不造任何引擎物件（CharacterRig / StaticModel / ModelMaterials 自己造）。
    /// 建好之后只读不写：工作线程与主线程可以同时用同一份。
    /// </summary>
    public sealed class GlbFile
    {
        const uint Magic = 0x46546C67;      // "glTF"
        const uint ChunkJson = 0x4E4F534A;  // "JSON"
        const uint ChunkBin = 0x004E4942;   // "BIN\0"

        /// <summary>
        /// One animation: channel i moves node Node[i], its sampler reads key times from accessor
        /// In[i] and values from accessor Out[i]; Rot[i] is true for rotation (4 values per key),
        /// false for translation (3 values per key). Other channels (scale, weights) are left out.
        /// </summary>
        public sealed class Animation
        {
            public string Name;
            public int[] Node;
            public int[] In;
            public int[] Out;
            public bool[] Rot;
        }

        readonly Dictionary<string, object> _json;
        readonly byte[] _data;
        readonly int _bin, _binLen;     // BIN 块在 _data 里的起点与长度；没有 BIN 块时长度为 0
        readonly Animation[] _anims;

        public GlbFile(byte[] glb)
        {
            if (glb == null) throw new ArgumentNullException(nameof(glb));
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != Magic) throw new InvalidDataException("不是 GLB 档");
            uint version = BitConverter.ToUInt32(glb, 4);
            if (version != 2) throw new InvalidDataException("GLB 版本 " + version + " 不支援");
            int total = (int)Math.Min(BitConverter.ToUInt32(glb, 8), (uint)glb.Length);
            _data = glb;
            int at = 12;
            while (at + 8 <= total)
            {
                int len = (int)BitConverter.ToUInt32(glb, at);
                uint type = BitConverter.ToUInt32(glb, at + 4);
                at += 8;
                if (len < 0 || at + len > total) throw new InvalidDataException("GLB 区块超出档尾");
                if (type == ChunkJson && _json == null)
                    _json = MiniJson.Parse(Encoding.UTF8.GetString(glb, at, len)) as Dictionary<string, object>;
                else if (type == ChunkBin && _binLen == 0) { _bin = at; _binLen = len; }
                at += len;
            }
            if (_json == null) throw new InvalidDataException("GLB 没有 JSON 区块");
            _anims = ReadAnimations();
        }

        /// <summary>The top-level JSON array under key ("nodes", "meshes", …); an empty list when absent.</summary>
        public List<object> List(string key) => MiniJson.A(_json, key) ?? new List<object>();

        public IEnumerable<Animation> Animations => _anims;

        /// <summary>
        /// Reads accessor values as floats, count × components interleaved, and sets comps to the
        /// component count. Integer components stay raw unless the accessor says normalized.
        /// Accessor -1 (attribute absent) gives an empty array.
        /// </summary>
        public float[] ReadFloats(int accessor, ref int comps)
        {
            var acc = List("accessors");
            if (accessor < 0 || accessor >= acc.Count) { comps = 0; return new float[0]; }
            var a = acc[accessor];
            int n = Comps(MiniJson.S(a, "type"));
            int count = MiniJson.I(a, "count", 0);
            int ctype = MiniJson.I(a, "componentType", 0);
            bool norm = Get(a, "normalized") is bool b && b;
            comps = n;
            var outs = new float[count * n];
            int view = MiniJson.I(a, "bufferView");
            if (view < 0) return outs;      // 没有 bufferView 的 accessor 全是 0
            int size = ctype switch { 5121 => 1, 5123 => 2, 5125 => 4, 5126 => 4, _ => 0 };
            if (size == 0) throw new NotSupportedException("accessor " + accessor + " 的分量类型 " + ctype + " 不支援");
            int start = ViewStart(view, out int viewLen) + MiniJson.I(a, "byteOffset", 0);
            int stride = MiniJson.I(MiniJson.A(_json, "bufferViews")[view], "byteStride", 0);
            if (stride <= 0) stride = size * n;
            if (count > 0 && (MiniJson.I(a, "byteOffset", 0) + (count - 1) * stride + size * n > viewLen))
                throw new InvalidDataException("accessor " + accessor + " 超出 bufferView");
            for (int i = 0; i < count; i++)
            {
                int p = start + i * stride;
                for (int k = 0; k < n; k++, p += size)
                {
                    float v;
                    switch (ctype)
                    {
                        case 5126: v = BitConverter.ToSingle(_data, p); break;
                        case 5121: v = _data[p]; if (norm) v /= 255f; break;
                        case 5123: v = BitConverter.ToUInt16(_data, p); if (norm) v /= 65535f; break;
                        default: v = BitConverter.ToUInt32(_data, p); if (norm) v /= 4294967295f; break;
                    }
                    outs[i * n + k] = v;
                }
            }
            return outs;
        }

        /// <summary>A copy of a buffer view's bytes (embedded PNG images); view -1 gives an empty array.</summary>
        public byte[] ReadBufferView(int view)
        {
            if (view < 0 || view >= List("bufferViews").Count) return new byte[0];
            int start = ViewStart(view, out int len);
            var b = new byte[len];
            Buffer.BlockCopy(_data, start, b, 0, len);
            return b;
        }

        int ViewStart(int view, out int len)
        {
            var v = MiniJson.A(_json, "bufferViews")[view];
            // GLB 只认第 0 号 buffer（BIN 块）；外部 uri 的 buffer 读不到
            if (MiniJson.I(v, "buffer", 0) != 0) throw new NotSupportedException("bufferView " + view + " 不在 GLB 的 BIN 块里");
            int off = MiniJson.I(v, "byteOffset", 0);
            len = MiniJson.I(v, "byteLength", 0);
            if (off < 0 || len < 0 || off + len > _binLen) throw new InvalidDataException("bufferView " + view + " 超出 BIN 块");
            return _bin + off;
        }

        static int Comps(string type) => type switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16,
            _ => throw new InvalidDataException("accessor 类型 " + type + " 不认得"),
        };

        static object Get(object o, string key)
            => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v : null;

        Animation[] ReadAnimations()
        {
            var list = new List<Animation>();
            foreach (var an in List("animations"))
            {
                var samplers = MiniJson.A(an, "samplers");
                var node = new List<int>(); var ins = new List<int>(); var outs = new List<int>(); var rot = new List<bool>();
                var chans = MiniJson.A(an, "channels");
                if (chans != null)
                    foreach (var ch in chans)
                    {
                        var target = MiniJson.O(ch, "target");
                        string path = MiniJson.S(target, "path");
                        int nd = MiniJson.I(target, "node"), si = MiniJson.I(ch, "sampler");
                        // 只要位移与旋转；缩放、形变权重的通道不给（读的人把非旋转都当位移）
                        if ((path != "translation" && path != "rotation") || nd < 0 || samplers == null || si < 0 || si >= samplers.Count) continue;
                        node.Add(nd);
                        ins.Add(MiniJson.I(samplers[si], "input"));
                        outs.Add(MiniJson.I(samplers[si], "output"));
                        rot.Add(path == "rotation");
                    }
                list.Add(new Animation { Name = MiniJson.S(an, "name"), Node = node.ToArray(), In = ins.ToArray(), Out = outs.ToArray(), Rot = rot.ToArray() });
            }
            return list.ToArray();
        }
    }
}
