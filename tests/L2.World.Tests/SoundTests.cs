using System;
using System.IO;
using System.Text;
using L2.World.Coords;
using L2.World.Map;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace L2.World.Tests
{
    [Collection("engine")]
    public class SoundTests : IDisposable
    {
        readonly TempData _data = new TempData();
        readonly GameObject _host = new GameObject("声音");

        public SoundTests() { Engine.Start(); WorldCoords.SetOrigin(16384, 16384, 0); }

        public void Dispose() { Object.Destroy(_host); _data.Dispose(); }

        /// <summary>A RIFF/WAVE file: fmt chunk, optionally an odd-sized chunk before data (padded to even), then data.</summary>
        static byte[] Wave(short format, short channels, int rate, short bits, byte[] pcm, bool oddChunk = false)
        {
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16);
            w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write(bits);
            if (oddChunk) { w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 }); }
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length); w.Write(pcm);
            return o.ToArray();
        }

        [Fact]
        public void Ambient_sounds_of_a_block_play_near_the_camera_and_report_missing_files()
        {
            var pcm = new byte[400];
            _data.Write("Sounds/amb/wind.wav", Wave(1, 1, 22050, 16, pcm));
            _data.Write("Maps/20_18-sounds.json", "{\"sounds\":[" +
                "{\"sound\":\"amb.wind\",\"l2\":[16384,16390,0],\"radius\":64,\"volume\":255}," +
                "{\"sound\":\"amb.gone\",\"l2\":[16390,16384,0],\"radius\":64}," +
                "{\"sound\":\"amb.owl\",\"l2\":[16384,16384,0],\"radius\":64,\"type\":2}," +
                "{\"sound\":\"amb.far\",\"l2\":[26384,16384,0],\"radius\":8}]}");
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.transform.SetParent(_host.transform, false);
            var amb = _host.AddComponent<AmbientSounds>();
            amb.ClientData = _data.Dir;
            amb.Cam = cam;

            Assert.Equal(4, amb.AddBlock("20_18"));
            Assert.Equal(0, amb.AddBlock("20_18"));   // already loaded
            Assert.Equal(0, amb.AddBlock("21_18"));   // no file
            Assert.True(Engine.FramesUntil(() => amb.Playing == 1));
            // the night-only and the out-of-range emitters are never asked for; the absent file is
            Assert.Equal(new[] { "amb.gone" }, amb.Missing.ToArray());
            Assert.Equal(4, amb.Emitters);
            amb.RemoveBlock("20_18");
            Assert.Equal(0, amb.Emitters);
        }

        [Fact]
        public void Wav_reads_8_bit_stereo_past_a_padded_chunk_and_refuses_other_formats()
        {
            // 3 frames of 8-bit stereo plus one stray byte: the partial frame is dropped
            var clip = Wav.Load(Wave(1, 2, 11025, 8, new byte[] { 128, 192, 0, 255, 128, 128, 7 }, oddChunk: true), "x");
            Assert.Equal(3f / 11025f, clip.length, 6);
            Assert.Equal("x", clip.name);

            Assert.Throws<Exception>(() => Wav.Load(Wave(3, 1, 8000, 16, new byte[8]), "float"));
            Assert.Throws<Exception>(() => Wav.Load(new byte[44], "blank"));
        }

        [Fact]
        public void Music_takes_the_smallest_zone_around_the_player_and_notes_tracks_it_cannot_find()
        {
            _data.Write("Maps/20_18-music.json", "{\"volumes\":[" +
                "{\"id\":1,\"name\":\"平原\",\"min\":[0,0,-1000],\"max\":[32768,32768,1000],\"files\":[\"field\"]}," +
                "{\"id\":2,\"name\":\"村\",\"min\":[16000,16000,-100],\"max\":[17000,17000,100],\"files\":[\"town\"]}]}");
            var music = _host.AddComponent<MusicZones>();
            music.ClientData = _data.Dir;
            Vector3 at = WorldCoords.ToUnity(16500, 16500, 0);
            music.PlayerPos = () => at;

            Assert.Equal(2, music.AddBlock("20_18"));
            Assert.True(Engine.FramesUntil(() => music.Missing.Count == 1));
            Assert.StartsWith("村（2）", music.Now);
            Assert.Equal("town", music.Missing[0]);

            at = WorldCoords.ToUnity(30000, 30000, 0);   // out of the village, still on the plain
            Assert.True(Engine.FramesUntil(() => music.Now.StartsWith("平原")));
        }
    }
}
