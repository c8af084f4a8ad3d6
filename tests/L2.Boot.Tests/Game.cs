using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using L2.Boot;
using L2.GameServer;
using UnityEngine.StandIn;
using Xunit;

namespace L2.Boot.Tests
{
    /// <summary>
    /// The game screen (mode=game) run by the stand-in player loop against the stand-in login and
    /// game server, both in this process on loopback. The player starts once for every test class
    /// of the collection; every test begins at the login form, works the screen only with typed
    /// input (clicks, typing, keys) and server messages, and goes back to the form the way a user
    /// does (Dispose).
    /// </summary>
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Player> { }

    public abstract class GameTest : IDisposable
    {
        protected readonly Player _p;

        protected GameTest(Player p)
        {
            _p = p;
            _p.ServerLog.Clear();
            Assert.True(_p.Until(g => g.Contains("\"登录\"") && g.Contains("TextField")), "the login form is not shown:\n" + _p.Gui());
        }

        /// <summary>
        /// Back to the login form the way a user gets there from each step: 返回 from the server
        /// list, 重新登录 from the characters, and from the world the offline popup's 确定 after
        /// the server closes the session.
        /// </summary>
        public void Dispose()
        {
            string g = _p.Gui();
            if (g.Contains("\"登录\"") && g.Contains("TextField")) return;
            if (g.Contains("\"开始游戏\"")) _p.Do("click \"重新登录\"");
            else if (g.Contains("第一服务器")) _p.Do("click \"返回\"");
            else
            {
                _p.Server.Command("send all C 0x20");
                // Windows stay open across sessions and may have a 确定 of their own: wait for
                // the offline popup itself.
                _p.Until(s => s.Contains("你已离线") && s.Contains("\"确定\""));
                _p.Do("click \"确定\"");
            }
            _p.Until(s => s.Contains("\"登录\"") && s.Contains("TextField"));
        }

        /// <summary>Clears what the fields hold (the prefilled account), types both and presses 登录.</summary>
        protected void LogIn(string account, string password)
        {
            string g = _p.Gui();
            Type(_p.Centre("TextField", g), _p.Text("TextField", g).Length, account);
            Type(_p.Centre("PasswordField", g), _p.Text("PasswordField", g).Length, password);
            _p.Do("click \"登录\"");
        }

        protected void Type(string at, int erase, string text)
        {
            _p.Do("click " + at);
            for (int i = 0; i < erase; i++) _p.Do("key Backspace");
            _p.Do("type " + text);
        }

        protected void EnterWorld()
        {
            LogIn("test", "test");
            Assert.True(_p.Until(g => g.Contains("第一服务器")), _p.Gui());
            _p.Do("click \"第一服务器\"");
            Assert.True(_p.Until(g => g.Contains("\"开始游戏\"")), _p.Gui());
            _p.Do("click \"开始游戏\"");
            // The loading cover (a black screen over everything) takes the clicks until it lifts.
            Assert.True(_p.Until(g => g.Contains("进入世界：Tester") && !Covered(g)), _p.Gui());
        }

        protected static bool Covered(string gui) => gui.Split('\n').Any(l => l.StartsWith("Texture 0 0 1280 720 "));

        /// <summary>The hex the server logs for a string: UTF-16LE and the 2-byte zero.</summary>
        protected static string Utf16(string s) =>
            string.Join(" ", System.Text.Encoding.Unicode.GetBytes(s + "\0").Select(b => b.ToString("X2")));

        /// <summary>Every line the server has logged since the test began, for failure messages.</summary>
        protected string Log => string.Join("\n", _p.ServerLog);

        protected bool Sent(string pattern) => _p.ServerLog.Any(l => System.Text.RegularExpressions.Regex.IsMatch(l, pattern));

        /// <summary>Closes the newest window with that title by its X and waits until it is gone.</summary>
        protected void CloseWindow(string title)
        {
            System.Func<string, int> count = g => g.Split('\n').Count(l => l.StartsWith("Label ") && l.EndsWith("\"" + title + "\""));
            string before = _p.Gui();
            var f = before.Split('\n').Last(l => l.StartsWith("Label ") && l.EndsWith("\"" + title + "\"")).Split(' ');
            float s = 39f / 37f;
            float x = float.Parse(f[1], CultureInfo.InvariantCulture) + float.Parse(f[3], CultureInfo.InvariantCulture) - 18 * s;
            float y = float.Parse(f[2], CultureInfo.InvariantCulture) + 10 * s;
            _p.Do("click " + x.ToString("0", CultureInfo.InvariantCulture) + " " + y.ToString("0", CultureInfo.InvariantCulture));
            Assert.True(_p.Until(g => count(g) < count(before)), "still open: " + title + "\n" + _p.Gui());
        }
    }

    /// <summary>The player (started once), its data folder and the stand-in server.</summary>
    public sealed class Player : IDisposable
    {
        public readonly StandInServer Server;
        public readonly ConcurrentQueue<string> ServerLog = new ConcurrentQueue<string>();
        readonly string _folder;

        public Player()
        {
            Server = new StandInServer(ServerData.Load(Path.Combine(AppContext.BaseDirectory, "data.json")), ServerLog.Enqueue);
            Server.Start(0, 0);
            _folder = Path.Combine(Path.GetTempPath(), "L2.Boot.Tests-" + Guid.NewGuid().ToString("N"));
            string clientData = Path.Combine(_folder, "ClientData");
            Directory.CreateDirectory(clientData);
            File.WriteAllLines(Path.Combine(_folder, "测试设定.txt"), new[]
            {
                "mode=game", "host=127.0.0.1", "port=" + Server.LoginPort, "clientdata=" + clientData,
            });
            PlayerLoop.Init(_folder, new[] { typeof(GameScreen).Assembly });
        }

        public string Gui() => PlayerLoop.Command("gui");

        public void Do(string command) => Assert.Equal("", PlayerLoop.Command(command));

        /// <summary>Runs frames until the screen satisfies cond, for at most 10 seconds.</summary>
        public bool Until(Func<string, bool> cond)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                if (cond(Gui())) return true;
                if (DateTime.UtcNow > end) return false;
                PlayerLoop.Command("wait 0.1");
            }
        }

        /// <summary>The first control of that kind in a gui dump: "KIND X Y W H "TEXT"".</summary>
        static string[] Line(string kind, string gui) =>
            gui.Split('\n').First(l => l.StartsWith(kind + " ")).Split(' ', 6);

        public string Centre(string kind, string gui)
        {
            var f = Line(kind, gui == "" ? Gui() : gui);
            float x = float.Parse(f[1], CultureInfo.InvariantCulture) + float.Parse(f[3], CultureInfo.InvariantCulture) / 2;
            float y = float.Parse(f[2], CultureInfo.InvariantCulture) + float.Parse(f[4], CultureInfo.InvariantCulture) / 2;
            return x.ToString(CultureInfo.InvariantCulture) + " " + y.ToString(CultureInfo.InvariantCulture);
        }

        public string Text(string kind, string gui)
        {
            var f = Line(kind, gui);
            return f.Length > 5 ? f[5].Trim('"') : "";
        }

        public void Dispose()
        {
            PlayerLoop.Shutdown();
            Server.Stop();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
