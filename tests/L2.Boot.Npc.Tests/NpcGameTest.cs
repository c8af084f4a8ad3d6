using System.Globalization;
using System.Linq;
using L2.Boot.Tests;

namespace L2.Boot.Npc.Tests
{
    /// <summary>What the NPC, party and friend/mail/quest tests share.</summary>
    public abstract class NpcGameTest : GameTest
    {
        protected NpcGameTest(Player p) : base(p) { }

        /// <summary>A string field as raw bytes (UTF-16LE and the 2-byte zero), so any text fits.</summary>
        protected static string S(string s) => "X " + string.Concat(System.Text.Encoding.Unicode.GetBytes(s + "\0").Select(b => b.ToString("x2")));

        protected string Log() => string.Join("\n", _p.ServerLog);

        protected void Click(string text) => _p.Do("click \"" + text + "\"");

        /// <summary>Presses the close box at the top right of the window with that title.</summary>
        protected void CloseBox(string title)
        {
            var f = _p.Gui().Split('\n').Last(l => l.StartsWith("Label ") && l.EndsWith(" \"" + title + "\"")).Split(' ');
            float x = float.Parse(f[1], CultureInfo.InvariantCulture) + float.Parse(f[3], CultureInfo.InvariantCulture) - 19;
            float y = float.Parse(f[2], CultureInfo.InvariantCulture) + 11;
            _p.Do("click " + x.ToString(CultureInfo.InvariantCulture) + " " + y.ToString(CultureInfo.InvariantCulture));
        }
    }
}
