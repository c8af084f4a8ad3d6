using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using L2.Actor.Effects;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The stand-in engine's scene, clock and loop are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace L2.Actor.Tests
{
    /// <summary>
    /// Runs frames of the stand-in engine's player loop, paced at its frame rate, over one client
    /// data folder the tests write: effects, skill sounds, a scene script, a race rig, a weapon,
    /// an armour pack and an NPC model. The "engine" collection removes it after the last test.
    /// </summary>
    static class Engine
    {
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "l2actor-tests-" + Guid.NewGuid().ToString("N"));

        static Engine()
        {
            var fx = Path.Combine(Data, "Effects");
            Directory.CreateDirectory(fx);
            File.WriteAllText(Path.Combine(fx, "特效.json"),
                "{\"effects\":{\"t_cast\":[{\"name\":\"ring\",\"max\":4,\"life\":[0.5,1]}],\"t_hit\":[{\"name\":\"flash\",\"max\":2,\"respawn\":false}],"
                + "\"NAttackDemageEffect\":[{\"name\":\"spark\",\"max\":3,\"respawn\":false}],\"e_u508_c\":[{\"name\":\"shot\",\"max\":3,\"respawn\":false}]}}");
            File.WriteAllText(Path.Combine(fx, "技能特效.json"),
                "{\"skills\":{\"1177\":{\"cast\":[{\"fx\":\"t_cast\"}],\"hit\":[{\"fx\":\"t_hit\"}]}}}");
            File.WriteAllText(Path.Combine(fx, "武器特效.json"),
                "{\"effects\":{\"c_u_glow\":[{\"name\":\"glow\",\"max\":2}]},\"weapons\":{\"2369\":{\"fx\":\"c_u_glow\"}}}");
            File.WriteAllText(Path.Combine(fx, "技能特效对照.json"), "{\"map\":{\"1178\":{\"3\":1177}}}");
            // Skill 1179's sounds: a cast sound at half volume and a hit sound, from the sound pack.
            var snd = Path.Combine(Data, "Sounds");
            Directory.CreateDirectory(snd);
            File.WriteAllText(Path.Combine(snd, "技能声音.tsv"), "# id\tlevel\tcast\tshot\thit\n1179\t1\tskill.cast@128\t\tskill.hit\n");
            using (var zip = ZipFile.Open(Path.Combine(snd, "技能声音.zip"), ZipArchiveMode.Create))
                foreach (var name in new[] { "skill/cast.wav", "skill/hit.wav" })
                    using (var e = zip.CreateEntry(name).Open())
                        e.Write(Wav(0.5f));
            // Scene 7: two script items, 200 ms apart. Scene 9: one shot on an actor it never adds.
            Directory.CreateDirectory(Path.Combine(Data, "Scenes"));
            File.WriteAllText(Path.Combine(Data, "Scenes", "场景.json"), "{\"7\":{\"name\":\"测试\",\"items\":[{\"t\":0},{\"t\":200}]},"
                + "\"9\":{\"name\":\"镜头\",\"items\":[{\"t\":0,\"cam\":{\"TargetIndex\":5,\"dist\":200}},{\"t\":1000}]}}");
            // The human fighter's race rig, as the game screen's crowd loads it.
            Directory.CreateDirectory(Path.Combine(Data, "Animations"));
            File.WriteAllBytes(Path.Combine(Data, "Animations", "MFighter-绑骨.glb"), Glb.Part("fighter_u", "Wait", "Walk", "Run", "Death", "DeathWait", "Wait_2HS", "Falling"));
            // One two-handed sword (handness 2) in the weapon index.
            Directory.CreateDirectory(Path.Combine(Data, "Weapons"));
            File.WriteAllText(Path.Combine(Data, "Weapons", "武器模型索引.json"), "{\"2369\":{\"r\":\"sword.glb\",\"type\":1,\"handness\":2}}");
            File.WriteAllBytes(Path.Combine(Data, "Weapons", "sword.glb"), Glb.Rig());
            // One shirt (an upper-body "_u" part) in the armour index and the race's armour pack.
            Directory.CreateDirectory(Path.Combine(Data, "Armor"));
            File.WriteAllText(Path.Combine(Data, "Armor", "装备模型索引.json"), "{\"1101\":{\"MFighter\":[[\"shirt_u\"]]}}");
            using (var zip = ZipFile.Open(Path.Combine(Data, "Armor", "MFighter.zip"), ZipArchiveMode.Create))
            using (var e = zip.CreateEntry("meshes/shirt_u.glb").Open())
                e.Write(Glb.Part("shirt_u"));
            // One monster model in the NPC index (the loader finds it beside Animations).
            Directory.CreateDirectory(Path.Combine(Data, "Npcs"));
            File.WriteAllText(Path.Combine(Data, "Npcs", "NPC模型索引.json"), "{\"20130\":{\"model\":\"wolf.glb\"}}");
            File.WriteAllBytes(Path.Combine(Data, "Npcs", "wolf.glb"), Glb.Rig("Wait", "Run", "Death", "CastMid", "MagicShot"));
            // The library is read once per process, from the folder set at start-up (GameScreen
            // does the same before anything can spawn an effect).
            FxLibrary.ClientDataDir = Data;
            L2.Actor.Presence.RaceModels.AnimationsDir = Path.Combine(Data, "Animations");
            PlayerLoop.Init(Data, null);   // the player's own folder too, so any log file lands in it
        }

        /// <summary>A silent 16-bit mono PCM WAV of the given length.</summary>
        static byte[] Wav(float seconds)
        {
            int n = (int)(8000 * seconds) * 2;
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            w.Write("RIFF"u8.ToArray()); w.Write(36 + n); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(n); w.Write(new byte[n]);
            return o.ToArray();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) PlayerLoop.RunPacedFrame();
        }

        public static void Seconds(float s) => PlayerLoop.RunFor(s);

        static readonly List<GameObject> Made = new List<GameObject>();

        /// <summary>A new scene object, as the screens' Make gives them; Reset removes it.</summary>
        public static GameObject Make(string name)
        {
            var g = new GameObject(name);
            Made.Add(g);
            return g;
        }

        /// <summary>
        /// Removes what the test made and every effect still alive, so no component or queued
        /// effect of one test runs on into the next.
        /// </summary>
        public static void Reset()
        {
            foreach (var g in Made) UnityEngine.Object.Destroy(g);
            Made.Clear();
            foreach (var f in LiveFx()) UnityEngine.Object.Destroy(f.gameObject);
            Frames(1);
        }

        /// <summary>The live instances of the named effect.</summary>
        public static List<GameObject> Fx(string name)
            => LiveFx().Where(f => f.Proto == name).Select(f => f.gameObject).ToList();

        static List<FxLife> LiveFx()
        {
            // The engine finds one active object at a time: set each aside, then bring all back.
            var seen = new List<FxLife>();
            for (FxLife f; (f = UnityEngine.Object.FindFirstObjectByType<FxLife>()) != null;)
            {
                seen.Add(f);
                f.gameObject.SetActive(false);
            }
            foreach (var f in seen) f.gameObject.SetActive(true);
            return seen;
        }
    }

    /// <summary>Every test class runs in this collection; the folder goes when all are done.</summary>
    [CollectionDefinition("engine")]
    public sealed class EngineCollection : ICollectionFixture<EngineCollection.Folder>
    {
        public sealed class Folder : IDisposable
        {
            public void Dispose()
            {
                if (Directory.Exists(Engine.Data)) Directory.Delete(Engine.Data, true);
            }
        }
    }
}
