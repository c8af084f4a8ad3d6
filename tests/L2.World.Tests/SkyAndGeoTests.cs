using System;
using System.IO;
using L2.World.Map;
using L2.World.Render;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace L2.World.Tests
{
    [Collection("engine")]
    public class SkyAndGeoTests : IDisposable
    {
        readonly TempData _data = new TempData();

        public SkyAndGeoTests() { Engine.Start(); }

        public void Dispose() { GeoData.Clear(); GeoData.Dir = null; _data.Dispose(); }

        [Fact]
        public void World_camera_gets_a_sky_with_the_ring_image()
        {
            _data.Write("Sky/WhiteRing.png", TestPng.Make(2, 2, 255, 255, 255, 128));
            var cam = new GameObject("Camera").AddComponent<Camera>();
            var sun = new GameObject("Sun").AddComponent<Light>();

            var mat = SkyDome.Apply(_data.Dir, sun, cam);

            Assert.Same(mat, RenderSettings.skybox);
            Assert.Equal(CameraClearFlags.Skybox, cam.clearFlags);
            Assert.Equal(1f, mat.GetFloat("_HasRing"));      // the ring image was found
            Object.Destroy(cam.gameObject);
            Object.Destroy(sun.gameObject);
        }

        /// <summary>
        /// Region 20_18 covers L2 x and y 0..32767. Block 0 (x, y 0..127) is a full block, block 1
        /// (x 0..127, y 128..255) a multi-layer one, every other block flat at -120.
        /// </summary>
        static byte[] Region()
        {
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            for (int b = 0; b < 65536; b++)
            {
                if (b == 0)
                {
                    w.Write((byte)1);
                    for (int c = 0; c < 64; c++) w.Write((short)(c == 9 ? 192 | 5 : 0));   // cell 9: 96, low bits not height
                }
                else if (b == 1)
                {
                    w.Write((byte)2);
                    for (int c = 0; c < 64; c++)
                    {
                        if (c == 0) { w.Write((byte)2); w.Write((short)192); w.Write((short)800); }   // layers 96 and 400
                        else { w.Write((byte)1); w.Write((short)0); }
                    }
                }
                else { w.Write((byte)0); w.Write((short)-120); }
            }
            return o.ToArray();
        }

        [Fact]
        public void Geodata_heights_come_from_flat_full_and_layered_blocks_and_a_missing_region_gives_none()
        {
            _data.Write("geodata/20_18.l2j", Region());
            GeoData.Dir = Path.Combine(_data.Dir, "geodata");

            Assert.Null(GeoData.HeightIfLoaded(20000, 20000, 0));   // not read yet, and this one never reads
            Assert.Equal(-120, GeoData.Height(20000, 20000, 0));
            Assert.Equal(1, GeoData.Loaded);
            Assert.Equal(96, GeoData.Height(20, 20, 0));            // full block, cell (1,1)
            Assert.Equal(0, GeoData.Height(40, 20, 0));
            // layered cell: the highest layer not more than 32 above the hint, else the nearest
            Assert.Equal(400, GeoData.Height(5, 130, 380));
            Assert.Equal(96, GeoData.Height(5, 130, 300));
            Assert.Equal(96, GeoData.Height(5, 130, 0));
            Assert.Null(GeoData.Height(40000, 20000, 0));           // region 21_18 has no file
            GeoData.Unload(20, 18);
            Assert.Null(GeoData.HeightIfLoaded(20000, 20000, 0));
        }
    }
}
