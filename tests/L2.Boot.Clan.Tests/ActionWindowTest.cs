using System.Globalization;
using System.IO;
using System.Linq;
using L2.Boot.Tests;
using L2.Data.L2text;

namespace L2.Boot.Clan.Tests
{
    /// <summary>What the tests that use the action window share: its table and its cells.</summary>
    public abstract class ActionWindowTest : GameTest
    {
        protected ActionWindowTest(Player p) : base(p) { }

        /// <summary>actionname.tsv in the client's data: basic actions 0, 64 and 13 (server id 28), party 7, social 56, pet actions 15 (set 4, server id 29).</summary>
        protected static void Actions()
        {
            string d = Names.Dir;
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "actionname.tsv"), "0\t1\t坐下\n64\t1\t自由传送\n13\t1\t召唤动作\t\t28\n7\t2\t邀请\n15\t4\t跟随\t\t29\n56\t3\t同盟邀请\n");
            Names.Dir = ""; Names.Dir = d;
        }

        /// <summary>The centre of cell i under a section label of the action window (37 × 36 cells, S scaled).</summary>
        protected string Cell(string section, int i)
        {
            var f = _p.Gui().Split('\n').First(l => l.StartsWith("Label ") && l.EndsWith("\"" + section + "\"")).Split(' ');
            float x = float.Parse(f[1], CultureInfo.InvariantCulture), y = float.Parse(f[2], CultureInfo.InvariantCulture);
            float s = 39f / 37f;
            return (x + (i * 37 + 18) * s).ToString("0", CultureInfo.InvariantCulture) + " " + (y + 38 * s).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
