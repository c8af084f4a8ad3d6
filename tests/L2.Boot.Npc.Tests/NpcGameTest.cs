using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using L2.Boot.Tests;

namespace L2.Boot.Npc.Tests
{
    /// <summary>What the NPC, party and friend/mail/quest tests share.</summary>
    public abstract class NpcGameTest : GameTest
    {
        protected NpcGameTest(Player p) : base(p) { }

        /// <summary>
        /// Before anyone enters the world: the human fighter's race rig and two chest parts in the
        /// armour pack (1146, worn by Tester, and 1101), so my character is drawn dressed.
        /// </summary>
        static NpcGameTest()
        {
            string d = L2.Boot.TestSettings.ClientData;
            Directory.CreateDirectory(Path.Combine(d, "Animations"));
            File.WriteAllBytes(Path.Combine(d, "Animations", "MFighter-绑骨.glb"), L2.Actor.Tests.Glb.Part("fighter_u", "Wait"));
            Directory.CreateDirectory(Path.Combine(d, "Armor"));
            File.WriteAllText(Path.Combine(d, "Armor", "装备模型索引.json"), "{\"1146\":{\"MFighter\":[[\"shirt_u\"]]},\"1101\":{\"MFighter\":[[\"coat_u\"]]}}");
            using var zip = ZipFile.Open(Path.Combine(d, "Armor", "MFighter.zip"), ZipArchiveMode.Create);
            foreach (string part in new[] { "shirt_u", "coat_u" })
                using (var e = zip.CreateEntry("meshes/" + part + ".glb").Open()) e.Write(L2.Actor.Tests.Glb.Part(part));
        }

        /// <summary>A string field as raw bytes (UTF-16LE and the 2-byte zero), so any text fits.</summary>
        protected static string S(string s) => "X " + string.Concat(System.Text.Encoding.Unicode.GetBytes(s + "\0").Select(b => b.ToString("x2")));

        protected void Click(string text) => _p.Do("click \"" + text + "\"");
    }
}
