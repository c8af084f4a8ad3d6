/*
 * Runs an unattended end-to-end check of login and the game connection when the test mode setting
 * is "login". A scene-load hook creates a persistent object carrying this component. Its Start
 * reads a key=value settings file, authenticates, picks a server, hooks handlers onto the
 * session's lobby, world, target, combat and skill events, then connects. Update pumps the client
 * each frame and runs a script timed from world entry: target the nearest NPC at 10 s, request
 * skills at 15 s, cancel the target at 20 s, disconnect after 32 s. Say collects every message,
 * and OnGUI draws them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using L2.Net.Game;
using L2.Net.Login;
using L2.State;
using L2.State.Chat;
using L2.State.Combat;
using L2.State.Items;
using L2.State.Lobby;
using L2.State.Objects;
using L2.State.Shortcuts;
using L2.State.Skills;
using L2.State.Target;
using UnityEngine;

namespace L2.Boot
{
    /// <summary>
    /// 开机测试画面：启动场景如果设成 login，
    /// 场景开始执行后就自动连登录服、登录、选服、进游戏服、拿角色、选角
    /// ——从敲开机按钮到进世界，全程不经过任何 UI。
    /// 帐号和设定档的填法写在 测试设定.txt。
    /// 进世界之后做两件产品以后才会用到的事：
    /// 做一次「选目标」（确认服务器不退回），再做一次「取消目标」，32 秒测试结束、自己断线。
    /// </summary>
    public sealed class BootTestScreen : MonoBehaviour
    {
        /// <summary>
        /// Runs after the first scene loads. The existing-instance check keeps a scene-placed copy
        /// from being doubled, and DontDestroyOnLoad keeps the connection alive across scene
        /// changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoStart()
        {
            if (TestSettings.Mode != "login") return;
            if (FindAnyObjectByType<BootTestScreen>() != null) return;
            var go = new GameObject("开机测试画面");
            DontDestroyOnLoad(go);
            go.AddComponent<BootTestScreen>();
        }

        /// <summary>
        /// Null both before connecting and after teardown. Every timed step in Update also requires
        /// it to be set, so nothing more is sent once it is disposed.
        /// </summary>
        private GameClient _game;
        private GameSession _session;
        private float _lastReport;

        /// <summary>
        /// The lock guards _lines against OnGUI's copy. Setting the scroll to float.MaxValue jumps
        /// the view to the newest line on the next draw.
        /// </summary>
        private void Say(string m)
        {
            var line = DateTime.Now.ToString("HH:mm:ss ") + m;
            lock (_lock) { _lines.Add(line); _scroll.y = float.MaxValue; }
            Debug.Log("[开机测试] " + m);
        }

        /// <summary>
        /// In the editor the file sits one level above Assets; on a device it is in
        /// persistentDataPath. Returns null when the file is missing. Keys match
        /// case-insensitively, and blank or # lines are skipped. Splitting at the first '=' means
        /// values may contain '='. A later duplicate key overwrites an earlier one. Example: " Port
        /// = 2106 " gives key "Port", value "2106", found by "port".
        /// </summary>
        private static Dictionary<string, string> ReadSettings(out string path)
        {
            path = Application.isEditor
                ? Path.GetFullPath(Path.Combine(Application.dataPath, "..", "测试设定.txt"))
                : Path.Combine(Application.persistentDataPath, "测试设定.txt");
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return null;
            foreach (var line in File.ReadAllLines(path))
            {
                var l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                int eq = l.IndexOf('=');
                if (eq > 0) d[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
            return d;
        }

        private async void Start()
        {
            // Keeps Update, and so the pump, running while the window is unfocused.
            Application.runInBackground = true;
            var s = ReadSettings(out var path);
            if (s == null)
            {
                Say("找不到测试设定：" + path);
                Say("请建这个档案，内容照这样写五行：host=127.0.0.1  port=2106  account=测试帐号  password=测试密码  server=1");
                return;
            }
            string host = s.TryGetValue("host", out var h) ? h : "127.0.0.1";
            int port = s.TryGetValue("port", out var p) ? int.Parse(p) : 2106;
            // A server of 0, or none given, means pick one automatically after authentication.
            int serverId = s.TryGetValue("server", out var sv) ? int.Parse(sv) : 0;
            // Missing account or password are passed on as null.
            s.TryGetValue("account", out string account);
            s.TryGetValue("password", out string password);

            try
            {
                Say($"连登录服 {host}:{port} …");
                var login = new LoginClient { Log = Say };
                var servers = await login.AuthenticateAsync(host, port, account, password, CancellationToken.None);
                foreach (var sv2 in servers) Say("  服务器 " + sv2);
                // Auto-pick prefers the last server the login reported, if non-zero, otherwise the
                // first listed one.
                if (serverId == 0) serverId = login.LastServer != 0 ? login.LastServer : servers[0].Id;

                var ticket = await login.SelectServerAsync(serverId, CancellationToken.None);
                Say($"连游戏服 {ticket.Server.Ip}:{ticket.Server.Port} …");
                _game = new GameClient { Log = Say };
                _game.Disconnected += why => Say("断线：" + why);
                // All handlers are attached before ConnectAsync, so the events that follow
                // connection already have listeners.
                _session = new GameSession(_game) { Log = Say };

                _session.Lobby.ListChanged += () =>
                {
                    var lobby = _session.Lobby;
                    Say($"【通过】拿到角色列表：{lobby.Characters.Count} 个角色");
                    foreach (var c in lobby.Characters) Say("  · " + c);
                    if (lobby.Characters.Count == 0)
                    {
                        Say("测试帐号还没有角色：请用电脑客户端登这个帐号建一个角色，再重开。");
                        return;
                    }
                    // Prefers the character flagged as last used, otherwise slot list order
                    // decides.
                    CharSlot pick = lobby.Characters.Find(c => c.LastUsed) ?? lobby.Characters[0];
                    Say("选角：" + pick.Name);
                    LobbyRequests.SelectCharacter(_session, pick.Slot);
                };
                _session.World.EnteredWorld += () =>
                {
                    var me = _session.World.Me;
                    Say($"【通过】进入世界：{me.Name} Lv{me.Level} 位置({me.X},{me.Y},{me.Z}) 血{me.CurHp}/{me.MaxHp}");
                    // Starting this clock enables every timed step in Update, which stay off while
                    // it holds its initial -1.
                    _entered = Time.realtimeSinceStartup;
                };
                _session.Target.Changed += id =>
                {
                    // A target id of 0 is reported as the target being cleared.
                    Say(id == 0
                        ? "【通过】目标已取消（服务器确认）"
                        : $"【通过】服务器确认选中目标：{Describe(id)}，颜色 {_session.Target.Color}");
                };
                // Only the first hit of each attack is described.
                _session.Combat.Attacked += a =>
                    Say($"看到出手：{Describe(a.AttackerId)} → {Describe(a.Hits[0].TargetId)}，伤害 {a.Hits[0].Damage}{(a.Hits[0].Miss ? "（没打中）" : "")}{(a.Hits[0].Critical ? "（暴击）" : "")}");
                _session.Combat.Died += d => Say("看到死亡：" + Describe(d.ObjectId));
                _session.Combat.CombatMode += (id, on) => Say(Describe(id) + " " + (on ? "进入" : "离开") + "战斗姿势");
                _session.Skills.Changed += () =>
                {
                    // Numbers each skill-list arrival, so lists received before and after the 15 s
                    // request can be told apart.
                    _skillListCount++;
                    var ids = new System.Text.StringBuilder();
                    foreach (var k in _session.Skills.Skills) ids.Append(k.Id).Append(' ');
                    Say($"收到技能表第 {_skillListCount} 次：{_session.Skills.Skills.Count} 个（{ids.ToString().Trim()}）");
                };
                _session.Combat.ActionFailed += () => Say("服务器回：动作处理完、解锁（ActionFail，进世界和选目标后都会有，正常）");

                // The rest of the flow (character list, selection, world entry) proceeds through
                // the handlers above.
                await _game.ConnectAsync(ticket, CancellationToken.None);
            }
            catch (LoginException ex)
            {
                Say("【失败】登录被拒：" + ex.Message);
            }
            catch (Exception ex)
            {
                Say("【失败】出错：" + ex.GetType().Name + "：" + ex.Message);
            }
        }

        private void Update()
        {
            _game?.Pump(200);

            // Checked first and followed by return, so no later step in this frame touches the
            // disposed client. Clearing _game also stops the pump.
            if (_entered > 0 && _game != null && Time.realtimeSinceStartup - _entered > 32f)
            {
                Say("测试结束，自己断线（帐号释放）。");
                _game.Dispose();
                _game = null;
                return;
            }

            // 进世界 10 秒后：选最近的一个 NPC 当目标
            if (_entered > 0 && _game != null && _step == 0 && Time.realtimeSinceStartup - _entered > 10f)
            {
                // _step moves 0→1 even when no NPC is found, so the select step runs once and the
                // cancel step still gets its turn.
                _step = 1;
                var npc = Nearest();
                if (npc == null) { Say("周围没有 NPC，选目标这一步跳过。"); }
                else { Say("送出「选目标」：" + Describe(npc.ObjectId)); TargetRequests.Select(_session, npc.ObjectId, false); }
            }
            if (_entered > 0 && _game != null && !_askedSkills && Time.realtimeSinceStartup - _entered > 15f)
            {
                _askedSkills = true;
                Say("送出「要技能表」（RequestSkillList 50）");
                SkillRequests.RequestList(_session);
            }
            // 20 秒后：选目标的结果应该还在；这时取消
            if (_entered > 0 && _game != null && _step == 1 && Time.realtimeSinceStartup - _entered > 20f)
            {
                _step = 2;
                // Cancel is sent only if a server-confirmed target is still held.
                if (_session.Target.MyTargetId != 0)
                {
                    Say("送出「取消目标」");
                    TargetRequests.Cancel(_session);
                }
            }

            // 每五秒报一次周围有什么
            if (_entered > 0 && Time.realtimeSinceStartup - _lastReport > 5f && Time.realtimeSinceStartup - _entered < 31f)
            {
                _lastReport = Time.realtimeSinceStartup;
                var w = _session.World;
                Say($"周围：玩家 {w.CountPlayers()} 个、NPC／怪物 {w.CountNpcs()} 个；我在({w.Me.X},{w.Me.Y},{w.Me.Z})");
                Say($"背包 {_session.Inventory.Items.Count} 件、金币 {_session.Inventory.Adena}；技能 {_session.Skills.Skills.Count} 个；快捷栏 {_session.Shortcuts.Slots.Count} 格；系统讯息 {_session.Chat.Recent.Count} 条");
                // The item, skill, shortcut and message details are dumped once, on the first
                // report after the inventory is loaded.
                if (!_reportedDetail && _session.Inventory.Loaded)
                {
                    _reportedDetail = true;
                    foreach (var it in _session.Inventory.Items.Values) Say("  物品 " + it);
                    foreach (var sk in _session.Skills.Skills) Say("  " + sk);
                    foreach (var sc in _session.Shortcuts.Slots.Values) Say("  快捷 " + sc);
                    foreach (var m in _session.Chat.Recent) Say("  " + m);
                }
            }

        }

        private bool _reportedDetail;
        private bool _askedSkills;
        private int _skillListCount;

        /// <summary>
        /// Compares squared X/Y distance to the player, ignoring Z. Example: with the player at
        /// (0,0), an NPC at (3,4) scores 25 and beats one at (6,0) with 36. Returns null when no
        /// NPC is known.
        /// </summary>
        private WorldObject Nearest()
        {
            var w = _session.World;
            WorldObject best = null;
            double bestd = double.MaxValue;
            foreach (var o in w.All.Values)
            {
                if (o.Kind != ObjectKind.Npc) continue;
                double dx = o.X - w.Me.X, dy = o.Y - w.Me.Y;
                double d = dx * dx + dy * dy;
                if (d < bestd) { bestd = d; best = o; }
            }
            return best;
        }

        private string Describe(int id)
        {
            // The player's own id prints as "我". An unknown id prints as "物件" plus the id.
            if (_session.World.Me != null && id == _session.World.Me.ObjectId) return "我";
            if (!_session.World.All.TryGetValue(id, out var o)) return "物件" + id;
            // A nameless NPC falls back to its NpcId, so id 7 with NpcId 30 gives "NPC#30(7)".
            string name = string.IsNullOrEmpty(o.Name) && o is NpcObject n ? "NPC#" + n.NpcId : o.Name;
            return name + "(" + id + ")";
        }

        // 离开这个画面就断线 —— 否则帐号不释放，客户端就登不进去。
        private void OnDestroy() { _game?.Dispose(); }

        // 手机划回背景、或来电：一律断线。切回来时那个 TCP 其实已经断了，
        // 留着只会变成「在线」却什么都做不了的死画面。
        // 编辑器玩测试里不这样做：模拟器获得／失去焦点很常见，会误把连线砸掉。
        private void OnApplicationPause(bool paused)
        {
            if (Application.isEditor) return;
            if (paused && _game != null) { _game.Dispose(); _game = null; }
        }
        private void OnApplicationQuit() { _game?.Dispose(); }

        private readonly List<string> _lines = new List<string>();
        private readonly object _lock = new object();
        private Vector2 _scroll;
        /// <summary>
        /// -1 means the world has not been entered yet.
        /// </summary>
        private float _entered = -1;
        private int _step;
        private GUIStyle _style;
        /// <summary>
        /// Snapshot that OnGUI draws, so the lock is held only for the copy.
        /// </summary>
        private string[] _shown = Array.Empty<string>();

        private void OnGUI()
        {
            // Font scales with screen height but never drops below 14. At 1080 px tall it is 27.
            _style ??= new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(14, Screen.height / 40), wordWrap = true };
            var rect = new Rect(10, 10, Screen.width - 20, Screen.height - 20);
            // Draws a translucent black backdrop, then resets the color so labels stay white.
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUILayout.BeginArea(rect);
            _scroll = GUILayout.BeginScrollView(_scroll);
            // Copying only during Layout gives Layout and the following Repaint the same label
            // count, which GUILayout requires even if Say adds lines in between.
            if (Event.current.type == EventType.Layout)
            {
                lock (_lock) _shown = _lines.ToArray();
            }
            foreach (var l in _shown) GUILayout.Label(l, _style);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
    }
}
