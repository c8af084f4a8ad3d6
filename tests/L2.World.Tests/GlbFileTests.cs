using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using L2.Data.Common;
using Xunit;

namespace L2.World.Tests
{
    public class GlbFileTests
    {
        /// <summary>
        /// A skinned GLB the way the character loaders read it: root node with a scale, one bone,
        /// one mesh node; interleaved POSITION/NORMAL (byteStride 24), raw ubyte joints, normalized
        /// ubyte weights, ushort indices, an embedded image and two animations.
        /// </summary>
        static byte[] Skinned(out byte[] png)
        {
            var g = new GlbWriter();
            var inter = new float[] { 1, 2, 3, 0, 0, 1, 4, 5, 6, 0, 1, 0, 7, 8, 9, 1, 0, 0 };
            var ib = new byte[inter.Length * 4];
            Buffer.BlockCopy(inter, 0, ib, 0, ib.Length);
            int view = g.View(ib, 24);
            int pos = g.Accessor(view, GlbWriter.Float, 3, "VEC3");
            int nrm = g.Accessor(view, GlbWriter.Float, 3, "VEC3", offset: 12);
            int uv = g.Floats("VEC2", 0, 0, 1, 0, 0, 1);
            int joints = g.Accessor(g.View(new byte[] { 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0 }), GlbWriter.UByte, 3, "VEC4");
            int weights = g.Accessor(g.View(new byte[] { 255, 0, 0, 0, 51, 204, 0, 0, 255, 0, 0, 0 }), GlbWriter.UByte, 3, "VEC4", normalized: true);
            int idx = g.UShorts(0, 2, 1);
            png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            int img = g.View(png);
            int t = g.Floats("SCALAR", 0f, 0.5f);
            int rot = g.Floats("VEC4", 0, 0, 0, 1, 0, 0.7071f, 0, 0.7071f);
            int mov = g.Floats("VEC3", 0, 0, 0, 0, 3, 0);
            int scl = g.Floats("VEC3", 1, 1, 1, 2, 2, 2);
            g.Json["nodes"] = new JsonArray(
                new JsonObject { ["name"] = "root", ["children"] = new JsonArray(1, 2), ["scale"] = new JsonArray(0.5, 0.5, 0.5) },
                new JsonObject { ["name"] = "Bip01", ["translation"] = new JsonArray(0, 1, 0) },
                new JsonObject { ["name"] = "body", ["mesh"] = 0 });
            g.Json["skins"] = new JsonArray(new JsonObject { ["joints"] = new JsonArray(1) });
            g.Json["meshes"] = new JsonArray(new JsonObject
            {
                ["name"] = "body",
                ["primitives"] = new JsonArray(new JsonObject
                {
                    ["attributes"] = new JsonObject { ["POSITION"] = pos, ["NORMAL"] = nrm, ["TEXCOORD_0"] = uv, ["JOINTS_0"] = joints, ["WEIGHTS_0"] = weights },
                    ["indices"] = idx, ["material"] = 0,
                }),
            });
            g.Json["images"] = new JsonArray(new JsonObject { ["name"] = "skin_t00", ["bufferView"] = img });
            g.Json["animations"] = new JsonArray(
                new JsonObject
                {
                    ["name"] = "Wait01",
                    ["samplers"] = new JsonArray(
                        new JsonObject { ["input"] = t, ["output"] = rot },
                        new JsonObject { ["input"] = t, ["output"] = mov },
                        new JsonObject { ["input"] = t, ["output"] = scl }),
                    ["channels"] = new JsonArray(
                        new JsonObject { ["sampler"] = 0, ["target"] = new JsonObject { ["node"] = 1, ["path"] = "rotation" } },
                        new JsonObject { ["sampler"] = 1, ["target"] = new JsonObject { ["node"] = 1, ["path"] = "translation" } },
                        new JsonObject { ["sampler"] = 2, ["target"] = new JsonObject { ["node"] = 1, ["path"] = "scale" } }),
                },
                new JsonObject { ["samplers"] = new JsonArray(), ["channels"] = new JsonArray() });
            return g.Build();
        }

        [Fact]
        public void Reads_a_skinned_model_with_its_animation_as_the_rig_builder_does()
        {
            var glb = new GlbFile(Skinned(out var png));
            var nodes = glb.List("nodes");
            Assert.Equal(3, nodes.Count);
            Assert.Equal(1, (int)(double)MiniJson.A(glb.List("skins")[0], "joints")[0]);
            Assert.Empty(glb.List("materials"));   // absent key: an empty list, not null

            var prim = MiniJson.A(glb.List("meshes")[0], "primitives")[0];
            var attrs = MiniJson.O(prim, "attributes");
            int comps = 0;
            Assert.Equal(new float[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, glb.ReadFloats(MiniJson.I(attrs, "POSITION"), ref comps));
            Assert.Equal(3, comps);
            // byteStride 24 with offset 12: the normals between the positions
            Assert.Equal(new float[] { 0, 0, 1, 0, 1, 0, 1, 0, 0 }, glb.ReadFloats(MiniJson.I(attrs, "NORMAL"), ref comps));
            Assert.Equal(new float[] { 0, 0, 1, 0, 0, 1 }, glb.ReadFloats(MiniJson.I(attrs, "TEXCOORD_0"), ref comps));
            Assert.Equal(2, comps);
            // joints stay raw bone numbers, weights are normalized because the accessor says so
            Assert.Equal(new float[] { 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0 }, glb.ReadFloats(MiniJson.I(attrs, "JOINTS_0"), ref comps));
            var w = glb.ReadFloats(MiniJson.I(attrs, "WEIGHTS_0"), ref comps);
            Assert.Equal(4, comps);
            Assert.Equal(0.2f, w[4], 4); Assert.Equal(0.8f, w[5], 4); Assert.Equal(1f, w[8], 4);
            Assert.Equal(new float[] { 0, 2, 1 }, glb.ReadFloats(MiniJson.I(prim, "indices"), ref comps));
            Assert.Equal(1, comps);
            // an absent attribute arrives as -1
            Assert.Empty(glb.ReadFloats(MiniJson.I(attrs, "COLOR_0"), ref comps));

            Assert.Equal(png, glb.ReadBufferView(MiniJson.I(glb.List("images")[0], "bufferView")));

            // the scale channel is left out; the unnamed animation comes through with no name
            var anims = glb.Animations.ToList();
            Assert.Equal(2, anims.Count);
            var a = anims[0];
            Assert.Equal("Wait01", a.Name);
            Assert.Equal(new[] { 1, 1 }, a.Node);
            Assert.Equal(new[] { true, false }, a.Rot);
            Assert.Equal(new float[] { 0f, 0.5f }, glb.ReadFloats(a.In[0], ref comps));
            Assert.Equal(8, glb.ReadFloats(a.Out[0], ref comps).Length);
            Assert.Equal(4, comps);
            Assert.Equal(new float[] { 0, 0, 0, 0, 3, 0 }, glb.ReadFloats(a.Out[1], ref comps));
            Assert.Null(anims[1].Name);
            Assert.Empty(anims[1].Node);
        }

        [Fact]
        public void Uint_and_normalized_ushort_components_and_an_accessor_without_a_view()
        {
            var g = new GlbWriter();
            var u = new byte[8];
            BitConverter.GetBytes(70000u).CopyTo(u, 0); BitConverter.GetBytes(3u).CopyTo(u, 4);
            int big = g.Accessor(g.View(u), GlbWriter.UInt, 2, "SCALAR");
            int half = g.Accessor(g.View(BitConverter.GetBytes((ushort)65535)), GlbWriter.UShort, 1, "SCALAR", normalized: true);
            int zero = g.Accessor(-1, GlbWriter.Float, 2, "VEC2");
            var glb = new GlbFile(g.Build());
            int comps = 0;
            Assert.Equal(new float[] { 70000, 3 }, glb.ReadFloats(big, ref comps));
            Assert.Equal(new float[] { 1f }, glb.ReadFloats(half, ref comps));
            Assert.Equal(new float[4], glb.ReadFloats(zero, ref comps));
            Assert.Equal(2, comps);
            Assert.Empty(glb.ReadBufferView(-1));
        }

        [Fact]
        public void Rejects_files_that_are_not_binary_gltf_and_accessors_past_their_view()
        {
            Assert.Throws<InvalidDataException>(() => new GlbFile(System.Text.Encoding.ASCII.GetBytes("{\"asset\":{\"version\":\"2.0\"}}")));
            var g = new GlbWriter();
            int bad = g.Accessor(g.View(new byte[4]), GlbWriter.Float, 2, "VEC3");
            var glb = new GlbFile(g.Build());
            int comps = 0;
            Assert.Throws<InvalidDataException>(() => glb.ReadFloats(bad, ref comps));
        }
    }
}
