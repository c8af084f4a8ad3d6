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
    /// game server, both in this process on loopback. The player starts once; every test begins
    /// at the login form, works the screen only with typed input (clicks, typing, keys), and
    /// goes back to the form the way a user does (Dispose).
    /// </summary>
    public sealed class GameScreenTests : IClassFixture<GameScreenTests.Player>, IDisposable
    {
        readonly Player _p;

        public GameScreenTests(Player p)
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
                _p.Until(s => s.Contains("\"确定\""));
                _p.Do("click \"确定\"");
            }
            _p.Until(s => s.Contains("\"登录\"") && s.Contains("TextField"));
        }

        [Fact]
        public void LoginFormServerAndCharacter_OpenTheWorldWithItsWindows()
        {
            LogIn("test", "test");
            Assert.True(_p.Until(g => g.Contains("第一服务器")), "no server list:\n" + _p.Gui());
            // The login server got the typed account and password, not the prefilled one.
            Assert.Contains(_p.ServerLog, l => l.Contains("login <- 0x00 body [" + Utf16("test") + " " + Utf16("test") + "]"));

            _p.Do("click \"第一服务器\"");
            Assert.True(_p.Until(g => g.Contains("\"开始游戏\"")), "no character list:\n" + _p.Gui());
            Assert.Contains("Tester", _p.Gui());

            _p.Do("click \"开始游戏\"");
            Assert.True(_p.Until(g => g.Contains("进入世界：Tester")), "the world did not open:\n" + _p.Gui());
            string world = _p.Gui();
            // The chat window with its tabs and input line, and the shortcut bar's cells.
            Assert.Contains("\"全部\"", world);
            Assert.Contains("\"#队伍\"", world);
            Assert.Contains(world.Split('\n'), l => l.StartsWith("TextField "));
            Assert.True(world.Split('\n').Count(l => l.StartsWith("Button ") && l.EndsWith("\"\"")) >= 8, world);
            Assert.Contains(_p.ServerLog, l => l.Contains("Tester (in world) -> 0x32"));
        }

        [Fact]
        public void WrongPassword_KeepsTheFormAndShowsTheRefusal()
        {
            LogIn("test", "nope");
            Assert.True(_p.Until(g => g.Contains("登录被拒")), "no refusal shown:\n" + _p.Gui());
            string g = _p.Gui();
            Assert.Contains("\"登录\"", g);
            Assert.DoesNotContain("第一服务器", g);
        }

        [Fact]
        public void ChatLineWithReturn_ReachesTheServerAsSay2AndComesBack()
        {
            EnterWorld();
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("type hello there");
            _p.Do("key Return");
            Assert.True(_p.Until(g => g.Contains("Tester：hello there")), "the line did not come back:\n" + _p.Gui());
            // 0x49 Say2: the text, then channel 0 (say).
            Assert.Contains(_p.ServerLog, l => l.Contains("<- 0x49 body [" + Utf16("hello there") + " 00 00 00 00]"));
        }

        [Fact]
        public void ItemDrawer_DropAndDestroyGoOutAsTheirOwnRequests()
        {
            EnterWorld();
            _p.Do("key alt+i");
            Assert.True(_p.Until(g => g.Contains("道具清单")), "no inventory:\n" + _p.Gui());
            // 丢下 (drop) asks for the count, whole stack by default, and sends 0x17 with it.
            Pick("丢下", "丢在地上");
            Assert.True(_p.Until(_ => Sent(@"<- 0x17 body \[(.. ){4}FA 00 00 00 00 00 00 00 ")), string.Join("\n", _p.ServerLog));
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x60"));
            // 摧毁 (destroy) sends 0x60, object and count only.
            Pick("摧毁", "摧毁「");
            Assert.True(_p.Until(_ => Sent(@"<- 0x60 body \[(.. ){4}FA 00 00 00 00 00 00 00\]")), string.Join("\n", _p.ServerLog));
        }

        /// <summary>
        /// Selects the 250 soulshots in the bag, presses the drawer's button and confirms. The
        /// adena is selected first: a second click on the selected item within 3 s uses it.
        /// </summary>
        void Pick(string button, string question)
        {
            _p.Do("click \"12000\"");
            _p.Do("click \"250\"");
            Assert.True(_p.Until(g => g.Contains("\"" + button + "\"")), "no item drawer:\n" + _p.Gui());
            _p.Do("click \"" + button + "\"");
            Assert.True(_p.Until(g => g.Contains(question)), "no question:\n" + _p.Gui());
            _p.Do("click \"确定\"");
        }

        bool Sent(string pattern) => _p.ServerLog.Any(l => System.Text.RegularExpressions.Regex.IsMatch(l, pattern));

        [Fact]
        public void ServerClose_ShowsTheOfflinePopupAndOkGoesBackToTheForm()
        {
            EnterWorld();
            _p.Server.Command("send all C 0x20");
            Assert.True(_p.Until(g => g.Contains("你已离线") && g.Contains("\"确定\"")), "no offline popup:\n" + _p.Gui());
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(g => g.Contains("\"登录\"") && g.Contains("TextField")), "not back at the form:\n" + _p.Gui());
            // Both of the session's connections (login and game) are closed.
            Assert.True(_p.Until(_ => !_p.Server.Command("list").Contains(" test")), "still connected: " + _p.Server.Command("list"));
        }

        // ---- what a user does ----

        /// <summary>Clears what the fields hold (the prefilled account), types both and presses 登录.</summary>
        void LogIn(string account, string password)
        {
            string g = _p.Gui();
            Type(_p.Centre("TextField", g), _p.Text("TextField", g).Length, account);
            Type(_p.Centre("PasswordField", g), _p.Text("PasswordField", g).Length, password);
            _p.Do("click \"登录\"");
        }

        void Type(string at, int erase, string text)
        {
            _p.Do("click " + at);
            for (int i = 0; i < erase; i++) _p.Do("key Backspace");
            _p.Do("type " + text);
        }

        void EnterWorld()
        {
            LogIn("test", "test");
            Assert.True(_p.Until(g => g.Contains("第一服务器")), _p.Gui());
            _p.Do("click \"第一服务器\"");
            Assert.True(_p.Until(g => g.Contains("\"开始游戏\"")), _p.Gui());
            _p.Do("click \"开始游戏\"");
            // The loading cover (a black screen over everything) takes the clicks until it lifts.
            Assert.True(_p.Until(g => g.Contains("进入世界：Tester") && !Covered(g)), _p.Gui());
        }

        static bool Covered(string gui) => gui.Split('\n').Any(l => l.StartsWith("Texture 0 0 1280 720 "));

        /// <summary>The hex the server logs for a string: UTF-16LE and the 2-byte zero.</summary>
        static string Utf16(string s) =>
            string.Join(" ", System.Text.Encoding.Unicode.GetBytes(s + "\0").Select(b => b.ToString("X2")));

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
}
