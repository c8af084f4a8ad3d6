/*
 * Draws a set of extra game windows, HUD hints and yes/no prompts over the main UI, and turns
 * session events into chat lines or opened windows. Open windows are tracked by their title
 * strings in `_open`. Each `Draw` call clears `Rects`, binds session events once, then paints the
 * HUD, every open window and at most one pending prompt. Every window and popup adds its
 * screen-space rectangle to `Rects`, which `Hit` tests against. List scroll positions are kept per
 * list in draw order, so each frame's `_listNo` count must restart at zero before any list is
 * drawn.
 */
using System;
using System.Collections.Generic;
using L2.State;
using L2.State.Clan;
using L2.State.CommandChannel;
using L2.State.Events;
using L2.State.Friends;
using L2.State.Gm;
using L2.State.Items;
using L2.State.Lobby;
using L2.State.Party;
using L2.State.Quests;
using L2.State.Screen;
using L2.State.Skills;
using L2.State.Status;
using L2.State.Vehicles;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>把补齐中的几十扇松散窗合成一个样子。
    /// 原版都是单独一扇一扇弹出来的；手机上挨个叉掉太烦，
    /// 所以做成「更多功能」收纳盒，点进去才看得到。</summary>
    public sealed class ExtraUi
    {
        /// <summary>
        /// Screen-space rectangles of everything this class drew in the last `Draw`, rebuilt from
        /// empty on each call.
        /// </summary>
        public readonly List<Rect> Rects = new List<Rect>();
        /// <summary>
        /// Titles of the windows that are currently open; `DrawWindows` dispatches on these exact
        /// strings, so a title must match a `case` label or start with "GM " to be drawn.
        /// </summary>
        private readonly HashSet<string> _open = new HashSet<string>();
        /// <summary>
        /// Text box contents shared by the channel invite field and the second-password prompt;
        /// each clears it after sending.
        /// </summary>
        private string _input = "";
        /// <summary>
        /// Text box contents shared by the contact-name field and the title field of the
        /// nickname-colour prompt.
        /// </summary>
        private string _input2 = "";
        /// <summary>
        /// Index into the contact names of the highlighted row, or -1 for none.
        /// </summary>
        private int _contactSel = -1;
        /// <summary>
        /// Calculator display text; "0" means nothing has been typed, so the next digit replaces it
        /// instead of being appended.
        /// </summary>
        private string _calc = "0";
        /// <summary>
        /// Calculator running total, combined with the display value when an operator or "=" is
        /// pressed.
        /// </summary>
        private double _acc;
        /// <summary>
        /// Calculator operator waiting for its right-hand value; a space means none, so the next
        /// operator just loads the display value into `_acc`.
        /// </summary>
        private char _op = ' ';
        private int _colorPick;
        private int _scroll;
        /// <summary>
        /// Saved scroll offset for each list, indexed by the order in which `List` is called during
        /// a frame.
        /// </summary>
        private readonly List<int> _scrolls = new List<int>();
        /// <summary>
        /// Number of `List` calls so far in this frame; `Draw` resets it so the same list gets the
        /// same slot each frame.
        /// </summary>
        private int _listNo;
        /// <summary>
        /// Flags set by session events that keep the birthday and PC coupon popups up until their
        /// button clears them.
        /// </summary>
        private bool _birthday, _coupon;
        /// <summary>
        /// Session whose events are already subscribed, so `Bind` can skip repeat calls from
        /// `Draw`.
        /// </summary>
        private GameSession _bound;

        /// <summary>
        /// Button labels of the hub window, laid out two per row; each label is also the title
        /// opened by its button.
        /// </summary>
        private static readonly string[] Hub =
        {
            "指挥频道", "同盟资讯", "血盟技能", "邮件联络人", "七封印", "任务道具",
            "打怪计数", "首领纪录", "活力与推荐", "仓位上限", "怪物赛跑", "PVP 战绩",
            "方块游戏", "盟屋一览",
        };

        /// <summary>
        /// Replaceable lookups that turn ids into display names; the defaults just prefix the raw
        /// id.
        /// </summary>
        public Func<int, string> ClassName = _ => "职业 " + _;
        public Func<int, string> ItemName = _ => "物品 " + _;
        public Func<int, string> NpcName = _ => "NPC " + _;
        public Func<int, string> SkillName = _ => "技能 " + _;
        /// <summary>
        /// Sink for the one-line messages produced by session events; the default discards them.
        /// </summary>
        public Action<string> Chat = _ => { };

        public bool IsOpen(string k) => _open.Contains(k);
        /// <summary>
        /// Opening any window resets every list's scroll, so a new list starts at its top.
        /// </summary>
        public void Open(string k) { _open.Add(k); _scroll = 0; _scrolls.Clear(); }
        /// <summary>
        /// Removing a title that is not open has no effect.
        /// </summary>
        public void Close(string k) => _open.Remove(k);

        /// <summary>
        /// True when the point lies inside any rectangle drawn during the last `Draw`.
        /// </summary>
        public bool Hit(Vector2 p)
        {
            foreach (var r in Rects) if (r.Contains(p)) return true;
            return false;
        }

        // ---------------------------------------------------------------
        // 让封包真的点得亮
        // ---------------------------------------------------------------
        public void Bind(GameSession s)
        {
            // `Draw` calls this every frame, so the equality check keeps the handlers from being
            // added again for the same session.
            if (s == null || _bound == s) return;
            _bound = s;
            s.ClanExtra.WarEvent += t => Chat("【血盟】" + t);
            s.PartyExtra.JoinResponded += v =>
                Chat(v != 0 ? "对方同意入队。" : "对方拒绝入队。");
            s.LobbyExtra.LoginFailed += r => Chat("游戏服认证失败（原因 " + r + "）");
            // Keeps the channel window open exactly while the session reports the channel as open.
            s.Channel.Changed += () =>
            {
                if (s.Channel.Open) _open.Add("指挥频道"); else _open.Remove("指挥频道");
            };
            s.EventExtra.BirthdayPopup += () => _birthday = true;
            s.StatusExtra.PcCouponOpen += () => _coupon = true;
            s.Vehicles.TeleportListOpen += () => Open("飞空艇传送");
            s.GmView.WindowOpened += w => Open("GM " + w);
            s.Screen.CalculatorOpen += _ => Open("计算器");
            s.Screen.TownMapOpen += () => Open("城镇地图");
            s.Screen.PetitionVoteOpen += () => Chat("求助已处理，请为这次服务评分（手机版先记下）。");
            s.QuestExtra.GuideBookOpened += () => Chat("冒险者指南：手机版先在布告栏里看。");
            s.QuestExtra.QuestInfoOpened += () => Chat("任务说明：请打开任务视窗。");
            s.EventExtra.CcRetired += () => Chat("你已退出比赛。");
            // The cancel event carries an object id; only a match with the player's own object
            // produces a message.
            s.SkillExtra.Canceled += id =>
            {
                if (s.World.Me != null && id == s.World.Me.ObjectId) Chat("施法被打断了。");
            };
            // Example: an item with Enchant 3 and Count 1 gives "【物品】+3 " plus its name; Count 5
            // with Enchant 0 gives the name plus " ×5".
            s.ItemExtra.LinkArrived += it => Chat("【物品】" +
                (it.Enchant > 0 ? "+" + it.Enchant + " " : "") + ItemName(it.ItemId) +
                (it.Count > 1 ? " ×" + it.Count : ""));
            // 赛跑一来就把窗叫出来（原版是图标闪一下，手机上一闪就没了）
            s.EventExtra.Changed += () =>
            {
                // The `IsOpen` check matters because `Open` also resets every list's scroll, so
                // reopening on each race update would keep snapping lists back to the top.
                if (s.EventExtra.Race.Count > 0 && !IsOpen("怪物赛跑")) Open("怪物赛跑");
            };
        }

        public void Draw(GameSession s)
        {
            // Rects and the list counter are reset before the null check, so a missing session
            // leaves nothing hit-testable.
            Rects.Clear();
            _listNo = 0;
            if (s == null) return;
            Bind(s);
            DrawHud(s);
            DrawWindows(s);
            DrawAsks(s);
        }

        // ---------------------------------------------------------------
        // 常驻的提示（名字说明、观战条、过场字幕、教学标记）
        // ---------------------------------------------------------------
        private void DrawHud(GameSession s)
        {
            // Screen size is divided by `L2Gui.S` to work in the same scaled units as the layout
            // rectangles.
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            ScreenState sc = s.Screen;

            foreach (var t in sc.Texts.Values)
            {
                // Color is packed as 0xRRGGBB; for example 0xFF8000 gives red 1, green 128/255 ≈
                // 0.5 and blue 0, always fully opaque.
                var col = new Color((t.Color >> 16 & 0xFF) / 255f, (t.Color >> 8 & 0xFF) / 255f, (t.Color & 0xFF) / 255f, 1);
                // X is measured from the right edge: the 200-wide label ends `t.X / S` units left
                // of the screen's right side.
                L2Gui.Label(new Rect(sw - t.X / L2Gui.S - 200, t.Y / L2Gui.S, 200, 16),
                    t.Text, col);
            }
            if (sc.Observing)
            {
                var r = new Rect(sw / 2 - 90, 70, 180, 30);
                L2Gui.Box(r, 8f);
                Rects.Add(L2Gui.Scr(r));
                L2Gui.Label(new Rect(r.x + 8, r.y + 7, 90, 16), "观战中", L2Gui.TextGold);
                if (L2Gui.Button(new Rect(r.xMax - 70, r.y + 4, 64, 22), "结束"))
                    ScreenRequests.ObserverReturn(s);
            }
            // A non-negative Movie value means a scene is playing; the two black bars and the skip
            // button are shown only then.
            if (sc.Movie >= 0)
            {
                L2Gui.Fill(new Rect(0, 0, sw, 40), new Color(0, 0, 0, .85f));
                L2Gui.Fill(new Rect(0, sh - 40, sw, 40), new Color(0, 0, 0, .85f));
                L2Gui.Center(new Rect(0, sh - 30, sw, 20),
                    "过场动画 " + sc.Movie + "（手机版尚无影片）", L2Gui.TextWhite);
                var b = new Rect(sw - 90, sh - 36, 80, 28);
                Rects.Add(L2Gui.Scr(b));
                if (L2Gui.Button(b, "略过"))
                {
                    // Movie is set to -1 right after the end request so the bars and button
                    // disappear on the next frame without waiting for the server.
                    ScreenRequests.EndScene(s, sc.Movie);
                    sc.Movie = -1;
                }
            }

            // 教学标记：原版画在角色头上；手机上画在左侧，点下去就开那一条教学。
            var marks = s.QuestExtra.TutorialMarks;
            // Marks stack downward from 42% of the screen height, 40 units apart, in list order.
            for (int i = 0; i < marks.Count; i++)
            {
                var mr = new Rect(8, sh * 0.42f + i * 40, 34, 34);
                L2Gui.Box(mr, 6f);
                Rects.Add(L2Gui.Scr(mr));
                L2Gui.LabelCenter(mr, "?", L2Gui.TextGold);
                // The loop stops at the first tapped mark, so one tap sends one request and later
                // marks are not drawn that frame.
                if (L2Gui.Hit(L2Gui.Scr(mr)))
                {
                    QuestExtraRequests.TutorialMarkClicked(s, marks[i]);
                    break;
                }
            }

            // 从包里来、但原版是「适时在角落闪一下」的东西：
            // 回复持续假象、短 Buff 计时、PC 点数。不放这里的话包会白收。
            var st = s.StatusExtra;
            var sk = s.SkillExtra;
            var lines = new List<string>();
            // Remaining time is the total duration minus the time elapsed since it started; for
            // example 30 seconds begun 12 seconds ago leaves 18, and the line disappears once this
            // reaches zero.
            double left = st.RegenSeconds - (DateTime.UtcNow - st.RegenAt).TotalSeconds;
            if (st.RegenSeconds > 0 && left > 0)
                lines.Add($"持续回复 {left:0} 秒（每 {st.RegenTick} 秒 +{st.RegenAmount:0}）");
            double dur = sk.ShortBuffSeconds - (DateTime.UtcNow - sk.ShortBuffAt).TotalSeconds;
            if (sk.ShortBuffSkill != 0 && dur > 0)
                lines.Add($"{SkillName(sk.ShortBuffSkill)} {dur:0} 秒");
            if (st.PcPoints > 0)
                lines.Add("PC 点数 " + st.PcPoints + (st.PcAdd != 0 ? $"（{(st.PcAdd > 0 ? "+" : "")}{st.PcAdd}）" : ""));
            for (int i = 0; i < lines.Count; i++)
                L2Gui.Label(new Rect(sw / 2 - 120, 108 + i * 15, 240, 14), lines[i], L2Gui.TextGray);
        }

        // ---------------------------------------------------------------
        // 各个补齐窗口
        // ---------------------------------------------------------------
        private Rect Win(string key, float w, float h, out Rect c, out bool close)
        {
            // Creates a window titled `key` whose position `L2Gui.Place` tracks under "补齐." plus
            // the title, defaulting to horizontally centred and 70 units down. It paints an opaque
            // inner background, records the rectangle, and removes the title from `_open` when
            // close is pressed. Callers return as soon as `close` is true so they draw no content
            // for a window that was just closed.
            float sw = Screen.width / L2Gui.S;
            var r = L2Gui.Place("补齐." + key,
                new Rect(Mathf.Max(0, sw / 2 - w / 2), 70, w, h));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
            c = L2Gui.Window(r, key, out close);
            Rects.Add(L2Gui.Scr(r));
            if (close) _open.Remove(key);
            return r;
        }

        /// <summary>共用的小列表：点一行选中，行多时可滚动。</summary>
        private int List(Rect area, IList<string> rows, int selected = -1)
        {
            L2Gui.Nine(area, "GroupBox.GroupBox_DF", 3);
            // Rows are 18 units tall and 4 units go to padding; at least one row is always shown,
            // even in a very short area.
            int per = Mathf.Max(1, (int)((area.height - 4) / 18));
            // Each list keeps its own scroll in _scrolls, by draw order, and each call clamps it to 0..rows-per.
            int n = _listNo++;
            // A slot is added the first time a list position is reached, with scroll 0.
            if (n >= _scrolls.Count) _scrolls.Add(0);
            _scroll = _scrolls[n];
            // Example: an area of height 130 gives per = (130-4)/18 = 7, so with 10 rows _scroll
            // stays in 0..3. The ▲▼ buttons below change it after the clamp, so the next call
            // clamps it again.
            _scroll = Mathf.Clamp(_scroll, 0, Mathf.Max(0, rows.Count - per));
            // The returned index counts from the start of `rows`, not from the first visible row.
            int clicked = -1;
            for (int i = 0; i < per && _scroll + i < rows.Count; i++)
            {
                var r = new Rect(area.x + 4, area.y + 2 + i * 18, area.width - 26, 17);
                // `selected` is compared with the absolute row index, so the highlight stays on
                // the right row while scrolling.
                if (_scroll + i == selected)
                    L2Gui.Fill(r, new Color(0.35f, 0.3f, 0.18f, 0.45f));
                L2Gui.Label(r, rows[_scroll + i], L2Gui.TextWhite);
                if (L2Gui.Hit(L2Gui.Scr(r))) clicked = _scroll + i;
            }
            // The arrow buttons exist only when the rows overflow the visible area.
            if (rows.Count > per)
            {
                if (L2Gui.Button(new Rect(area.xMax - 19, area.y + 2, 16, 16), "▲")) _scroll--;
                if (L2Gui.Button(new Rect(area.xMax - 19, area.yMax - 18, 16, 16), "▼")) _scroll++;
            }
            // The possibly changed scroll is written back to this list's slot, to be clamped on
            // the next frame.
            _scrolls[n] = _scroll;
            if (rows.Count == 0)
                L2Gui.Label(new Rect(area.x + 6, area.y + 4, area.width - 10, 16), "（没有资料）", L2Gui.TextGray);
            return clicked;
        }

        /// <summary>
        /// Draws every open window through a per-title switch; a title with no matching case and no
        /// "GM " prefix stays in `_open` but draws nothing.
        /// </summary>
        private void DrawWindows(GameSession s)
        {
            // The loop runs over a copy because drawing can change `_open`: `Win` removes closed
            // titles, the hub opens new ones and the airship list closes itself.
            foreach (var key in new List<string>(_open))
            {
                switch (key)
                {
                    case "更多功能": DrawHub(s); break;
                    case "指挥频道": DrawChannel(s); break;
                    case "同盟资讯": DrawAlly(s); break;
                    case "血盟技能": DrawClanSkills(s); break;
                    case "邮件联络人": DrawContacts(s); break;
                    case "七封印": DrawSsq(s); break;
                    case "任务道具": DrawRows(key, s, QuestItemRows(s)); break;
                    case "打怪计数": DrawRows(key, s, NpcLogRows(s)); break;
                    case "首领纪录": DrawRows(key, s, BossRows(s)); break;
                    case "活力与推荐": DrawRows(key, s, VitalityRows(s)); break;
                    case "仓位上限": DrawRows(key, s, LimitRows(s)); break;
                    case "怪物赛跑": DrawRows(key, s, RaceRows(s)); break;
                    case "PVP 战绩": DrawRows(key, s, PvpRows(s)); break;
                    case "方块游戏": DrawRows(key, s, CubeRows(s)); break;
                    case "盟屋一览": DrawRows(key, s, AgitRows(s)); break;
                    case "飞空艇传送": DrawAirTeleport(s); break;
                    case "计算器": DrawCalc(); break;
                    case "城镇地图": DrawRows(key, s, new List<string>
                    {
                        "地图：" + s.Screen.TownMapTexture,
                        $"位置：{s.Screen.TownMapX}, {s.Screen.TownMapY}",
                        "（手机版先显示文字，地图图档之后接）",
                    }); break;
                    default:
                        if (key.StartsWith("GM ")) DrawGm(key, s);
                        break;
                }
            }
        }

        /// <summary>
        /// The height fits the button grid: 14 labels need (14 + 1) / 2 = 7 rows of 30, so the
        /// window is 80 + 210 = 290 tall.
        /// </summary>
        private void DrawHub(GameSession s)
        {
            Win("更多功能", 230f, 80f + ((Hub.Length + 1) / 2) * 30, out var c, out var close);
            if (close) return;
            for (int i = 0; i < Hub.Length; i++)
            {
                // Column is i % 2 and row is i / 2, so labels fill left to right, two per row.
                if (L2Gui.Button(new Rect(c.x + (i % 2) * (c.width / 2), c.y + (i / 2) * 30,
                        c.width / 2 - 4, 26), Hub[i]))
                {
                    Open(Hub[i]);
                    // These two windows are filled from server data, so opening them also sends
                    // the request that fetches it.
                    if (Hub[i] == "同盟资讯") ClanExtraRequests.AllyInfo(s);
                    if (Hub[i] == "邮件联络人") PostContactRequests.List(s);
                }
            }
        }

        // ---- 任何可文字化的窗共用的列表窗 -------------------------------
        private void DrawRows(string key, GameSession s, List<string> rows)
        {
            // Every text-only window uses the same 300 by 300 frame with one list filling its
            // content area.
            Win(key, 300f, 300f, out var c, out var close);
            if (close) return;
            List(new Rect(c.x, c.y, c.width, c.height), rows);
        }

        // ---- 指挥频道 --------------------------------------------------
        private string _chanSel;
        /// <summary>
        /// Shows the channel leader and its parties. Picking a party both remembers its leader's
        /// name in `_chanSel` for the kick button and requests that party's member list, which
        /// arrives as `ShownMembers` for the second list.
        /// </summary>
        private void DrawChannel(GameSession s)
        {
            CommandChannelState ch = s.Channel;
            Win("指挥频道", 280f, 340f, out var c, out var close);
            if (close) return;
            L2Gui.Label(new Rect(c.x + 2, c.y, c.width, 14),
                $"频道长：{ch.Leader}　共 {ch.TotalMembers} 人", L2Gui.TextGold);
            var parties = new List<string>();
            foreach (var p in ch.Parties) parties.Add($"{p.Leader} 的队伍（{p.Members} 人）");
            int sel = List(new Rect(c.x, c.y + 18, c.width, 130), parties);
            if (sel >= 0)
            {
                _chanSel = ch.Parties[sel].Leader;
                CommandChannelRequests.ShowPartyMembers(s, ch.Parties[sel].LeaderId);
            }
            var mem = new List<string>();
            foreach (ChannelMember m in ch.ShownMembers)
                mem.Add(m.Name + "　" + ClassName(m.ClassId));
            List(new Rect(c.x, c.y + 154, c.width, 90), mem);
            float by = c.y + 250;
            _input = TextBox.Draw(new Rect(c.x, by, c.width - 120, 20), "补齐.频道名字", _input, 16, false, false);
            // The button is checked before the text test so it is still drawn while the field is
            // empty.
            if (L2Gui.Button(new Rect(c.xMax - 116, by, 56, 22), "邀请") && _input.Trim() != "")
            {
                CommandChannelRequests.Invite(s, _input.Trim());
                _input = "";
            }
            // The kick button acts on the last party picked in the first list and does nothing
            // until one has been picked.
            if (L2Gui.Button(new Rect(c.xMax - 58, by, 56, 22), "踢出") && _chanSel != null)
                CommandChannelRequests.Oust(s, _chanSel);
        }

        /// <summary>
        /// An empty AllyName is treated as having no alliance.
        /// </summary>
        private void DrawAlly(GameSession s)
        {
            ClanExtraState a = s.ClanExtra;
            Win("同盟资讯", 300f, 300f, out var c, out var close);
            if (close) return;
            L2Gui.Label(new Rect(c.x + 2, c.y, c.width, 14),
                a.AllyName == "" ? "（没有同盟）" : $"{a.AllyName}　盟主 {a.AllyLeader}（{a.AllyLeaderClan}）",
                L2Gui.TextGold);
            L2Gui.Label(new Rect(c.x + 2, c.y + 15, c.width, 14),
                $"总人数 {a.AllyTotal}　在线 {a.AllyOnline}", L2Gui.TextGray);
            var rows = new List<string>();
            foreach (AllyClan ac in a.AllyClans)
                rows.Add($"{ac.Name} Lv{ac.Level}　{ac.Leader}　{ac.Online}/{ac.Total}");
            List(new Rect(c.x, c.y + 34, c.width, c.height - 34), rows);
        }

        /// <summary>
        /// A negative SubType marks a clan-wide skill; otherwise the number names the sub-unit that
        /// holds it.
        /// </summary>
        private void DrawClanSkills(GameSession s)
        {
            var rows = new List<string>();
            foreach (ClanSkill sk in s.ClanExtra.Skills)
                rows.Add((sk.SubType < 0 ? "血盟" : "小队 " + sk.SubType) +
                         "　" + SkillName(sk.SkillId) + " Lv" + sk.Level);
            foreach (SubPledgeInfo sp in s.ClanExtra.SubPledges)
                rows.Add("小队 " + sp.Name + "　队长 " + sp.Leader);
            DrawRows("血盟技能", s, rows);
        }

        /// <summary>
        /// Adding and removing send requests to the server. Removal also deletes the name locally
        /// so the list updates at once. The removal clears the selection, and the bounds test keeps
        /// a stale index from being used.
        /// </summary>
        private void DrawContacts(GameSession s)
        {
            PostContactState pc = s.Contacts;
            Win("邮件联络人", 240f, 300f, out var c, out var close);
            if (close) return;
            // The current selection is passed in so the chosen row stays highlighted between
            // frames.
            int sel = List(new Rect(c.x, c.y, c.width, c.height - 56), pc.Names, _contactSel);
            if (sel >= 0) _contactSel = sel;
            float by = c.yMax - 50;
            _input2 = TextBox.Draw(new Rect(c.x, by, c.width, 20), "补齐.联络人", _input2, 16, false, false);
            if (L2Gui.Button(new Rect(c.x, by + 24, 70, 22), "加入") && _input2.Trim() != "")
            {
                PostContactRequests.Add(s, _input2.Trim());
                _input2 = "";
            }
            if (L2Gui.Button(new Rect(c.x + 76, by + 24, 70, 22), "删除") &&
                _contactSel >= 0 && _contactSel < pc.Names.Count)
            {
                PostContactRequests.Remove(s, pc.Names[_contactSel]);
                pc.Names.RemoveAt(_contactSel);
                _contactSel = -1;
            }
        }

        private void DrawSsq(GameSession s)
        {
            // Maps side codes to names: 2 is dawn, 1 is dusk, and any other value is shown as not
            // joined.
            static string Cabal(int v) => v == 2 ? "黎明" : v == 1 ? "黄昏" : "未加入";
            EventExtraState e = s.EventExtra;
            // The seal names start at index 1, so a seal value outside 1..3 is shown as none.
            string[] seals = { "", "贪婪封印", "启示封印", "战略封印" };
            var rows = new List<string>
            {
                $"第 {e.SsqCycle} 期　时期 {e.SsqPeriod}",
                "我的阵营：" + Cabal(e.SsqMyCabal) + "　封印：" + (e.SsqMySeal > 0 && e.SsqMySeal < 4 ? seals[e.SsqMySeal] : "无"),
                $"已交封印石分数 {e.SsqStones}　可领古代金币 {e.SsqAdena}",
                $"黄昏：封印石 {e.DuskStone}　祭典 {e.DuskFestival}　合计 {e.DuskTotal}（{e.DuskPct}%）",
                $"黎明：封印石 {e.DawnStone}　祭典 {e.DawnFestival}　合计 {e.DawnTotal}（{e.DawnPct}%）",
            };
            DrawRows("七封印", s, rows);
        }

        /// <summary>
        /// Lists quest items by name and count.
        /// </summary>
        private List<string> QuestItemRows(GameSession s)
        {
            var rows = new List<string>();
            foreach (InventoryItem it in s.QuestExtra.QuestItems.Values)
                rows.Add(ItemName(it.ItemId) + " ×" + it.Count);
            return rows;
        }

        /// <summary>
        /// Each quest gets a header row followed by one indented row per NPC kill count, all in one
        /// flat list.
        /// </summary>
        private List<string> NpcLogRows(GameSession s)
        {
            var rows = new List<string>();
            foreach (var kv in s.QuestExtra.NpcLogs)
            {
                rows.Add("任务 " + kv.Key);
                foreach (QuestNpcLog l in kv.Value)
                    rows.Add("　" + NpcName(l.NpcId) + "：" + l.Count);
            }
            return rows;
        }

        /// <summary>
        /// The first row is the overall rank and total, and one row per boss record follows it.
        /// </summary>
        private List<string> BossRows(GameSession s)
        {
            EventExtraState e = s.EventExtra;
            var rows = new List<string> { $"名次 {e.BossRank}　总分 {e.BossPoints}" };
            foreach (var (npc, pts) in e.BossRecord)
                rows.Add(NpcName(npc) + "　" + pts + " 分");
            return rows;
        }

        private List<string> VitalityRows(GameSession s)
        {
            StatusExtraState s2 = s.StatusExtra;
            // Nevit points are shown as a percentage of 7200 with integer division; for example
            // 3600 points shows 50%, and 100 points shows 1%.
            var rows = new List<string>
            {
                "活力值 " + s2.Vitality,
                $"推荐：还能推荐 {s2.RecomLeft}　被推荐 {s2.RecomHave}　加成 {s2.RecomBonusVal}%（剩 {s2.RecomBonusTime} 秒）",
                $"娜薇特祝福：{s2.NevitPoints * 100 / 7200}%　{(s2.NevitRunning ? "计时中" : "暂停")}　效果剩 {s2.NevitEffectSeconds} 秒",
                s2.BuffEventType != 0 ? $"活动增益：种类 {s2.BuffEventType}　值 {s2.BuffEventValue}" : "活动增益：无",
                "区域代码 " + s2.CompassZone,
                s2.SummonMaxTime > 0 ? $"召唤剩余 {s2.SummonRemain}/{s2.SummonMaxTime}" : "召唤剩余：—",
            };
            return rows;
        }

        /// <summary>
        /// One row per storage kind with its slot limit.
        /// </summary>
        private List<string> LimitRows(GameSession s)
        {
            StorageLimits l = s.ItemExtra.Limits;
            return new List<string>
            {
                $"背包 {l.Inventory}",
                $"仓库 {l.Warehouse}",
                $"血盟仓库 {l.ClanWarehouse}",
                $"摆卖 {l.PrivateSell}",
                $"收购 {l.PrivateBuy}",
                $"矮人配方 {l.DwarfRecipe}",
                $"一般配方 {l.CommonRecipe}",
                $"腰带加格 {l.ExtraSlots}",
                $"任务道具 {l.QuestItems}",
            };
        }

        /// <summary>
        /// Runners are numbered from 1 in the order the race list holds them.
        /// </summary>
        private List<string> RaceRows(GameSession s)
        {
            var rows = new List<string>();
            int i = 1;
            foreach (RaceMonster m in s.EventExtra.Race)
                rows.Add(i++ + " 号　" + NpcName(m.NpcId));
            return rows;
        }

        private List<string> PvpRows(GameSession s)
        {
            EventExtraState e = s.EventExtra;
            // A nonzero winner is shown as blue when it is 1 and red for any other value.
            var rows = new List<string>
            {
                $"蓝队 {e.PvpBlueKills} 杀　红队 {e.PvpRedKills} 杀" + (e.PvpWinner != 0 ? "　赢：" + (e.PvpWinner == 1 ? "蓝" : "红") : ""),
            };
            foreach (PvpMember m in e.PvpBlue) rows.Add($"蓝　{m.Name}　{m.Kills} 杀 {m.Deaths} 死");
            foreach (PvpMember m in e.PvpRed) rows.Add($"红　{m.Name}　{m.Kills} 杀 {m.Deaths} 死");
            foreach (var (nm, pts) in e.CcRecord) rows.Add($"{nm}　{pts} 分");
            if (e.CcMyPoints > 0) rows.Add("我的分数 " + e.CcMyPoints);
            return rows;
        }

        /// <summary>
        /// Only the sub-type codes and the size of the raw data are shown; the data itself is not
        /// interpreted here.
        /// </summary>
        private List<string> CubeRows(GameSession s)
        {
            EventExtraState e = s.EventExtra;
            return new List<string>
            {
                "方块游戏 子种类 " + e.CubeSub + "（资料 " + e.CubeData.Length + " 字节）",
                "状态 子种类 " + e.CubeStateSub,
            };
        }

        /// <summary>
        /// An empty clan name marks a clan hall with no owner.
        /// </summary>
        private List<string> AgitRows(GameSession s)
        {
            var rows = new List<string>();
            foreach (AgitInfo a in s.EventExtra.Agits)
                rows.Add($"盟屋 {a.Id}　{(a.Clan == "" ? "（无主）" : a.Clan + "　" + a.Leader)}");
            return rows;
        }

        /// <summary>
        /// Lists the airship destinations.
        /// </summary>
        private void DrawAirTeleport(GameSession s)
        {
            VehicleState v = s.Vehicles;
            Win("飞空艇传送", 280f, 260f, out var c, out var close);
            if (close) return;
            var rows = new List<string>();
            foreach (AirTeleport a in v.Teleports)
                rows.Add($"目的地 {a.Index}　燃料 {a.Fuel}　({a.X},{a.Y})");
            int sel = List(new Rect(c.x, c.y, c.width, c.height), rows);
            // The request uses the destination's own Index, not the row position, and the window
            // closes itself after the request is sent.
            if (sel >= 0)
            {
                VehicleRequests.AirTeleport(s, v.Teleports[sel].Index);
                _open.Remove("飞空艇传送");
            }
        }

        /// <summary>
        /// A left-to-right calculator with no operator precedence. Example: 1, 2, "+" stores 12 and
        /// waits for "+"; 3, "=" computes 12 + 3 and shows "15". Chaining 2 + 3 * already folds 5
        /// into the total before the "*" is stored.
        /// </summary>
        private void DrawCalc()
        {
            Win("计算器", 200f, 250f, out var c, out var close);
            if (close) return;
            L2Gui.Fill(new Rect(c.x, c.y, c.width, 24), new Color(0, 0, 0, .6f));
            L2Gui.Label(new Rect(c.x + 4, c.y + 4, c.width - 8, 16), _calc, L2Gui.TextWhite);
            // Keys are laid out four per row: column i % 4 and row i / 4.
            string[] keys = { "7", "8", "9", "/", "4", "5", "6", "*", "1", "2", "3", "-", "0", "C", "=", "+" };
            for (int i = 0; i < keys.Length; i++)
            {
                if (L2Gui.Button(new Rect(c.x + (i % 4) * (c.width / 4), c.y + 30 + (i / 4) * 36,
                        c.width / 4 - 3, 32), keys[i]))
                {
                    string k = keys[i];
                    // A digit replaces the lone "0" rather than being appended, so no leading zero
                    // builds up.
                    if (char.IsDigit(k[0])) _calc = _calc == "0" ? k : _calc + k;
                    else if (k == "C") { _calc = "0"; _acc = 0; _op = ' '; }
                    else
                    {
                        // Text that does not parse counts as 0. Dividing by zero gives 0 instead
                        // of infinity. Results show up to four decimal places.
                        double v = double.TryParse(_calc, out var x) ? x : 0;
                        _acc = _op == '+' ? _acc + v : _op == '-' ? _acc - v :
                               _op == '*' ? _acc * v : _op == '/' ? (v == 0 ? 0 : _acc / v) : v;
                        if (k == "=") { _calc = _acc.ToString("0.####"); _op = ' '; }
                        else { _op = k[0]; _calc = "0"; }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the rows for one "GM " window from the matching section of the GM view state. A
        /// title with no case here gets an empty list, which shows the "no data" placeholder.
        /// </summary>
        private void DrawGm(string key, GameSession s)
        {
            GmViewState g = s.GmView;
            var rows = new List<string>();
            switch (key)
            {
                case "GM 角色":
                    rows.Add($"{g.CharName}　Lv{g.CharLevel}　{ClassName(g.CharClass)}");
                    rows.Add($"位置 ({g.CharX},{g.CharY},{g.CharZ})　经验 {g.CharExp}");
                    break;
                case "GM 血盟":
                    rows.Add($"{g.PledgeName} Lv{g.PledgeLevel}　盟主 {g.PledgeLeader}　声望 {g.PledgeRep}");
                    foreach (GmClanMember m in g.PledgeMembers)
                        rows.Add($"{m.Name}　Lv{m.Level}　{ClassName(m.ClassId)}{(m.OnlineId != 0 ? "　在线" : "")}");
                    break;
                case "GM 技能":
                    rows.Add(g.SkillOwner);
                    foreach (GmSkill k in g.Skills)
                        rows.Add(SkillName(k.SkillId) + " Lv" + k.Level + (k.Passive ? "（被动）" : ""));
                    break;
                case "GM 任务":
                    rows.Add(g.QuestOwner);
                    foreach (var (q, step) in g.Quests) rows.Add($"任务 {q}　进度 {step}");
                    break;
                case "GM 物品":
                    rows.Add(g.ItemOwner + "　上限 " + g.ItemLimit);
                    foreach (InventoryItem it in g.ItemList)
                        rows.Add(ItemName(it.ItemId) + " ×" + it.Count + (it.Enchant > 0 ? " +" + it.Enchant : ""));
                    break;
                case "GM 仓库":
                    rows.Add(g.WhOwner + "　金币 " + g.WhAdena);
                    foreach (InventoryItem it in g.WhList)
                        rows.Add(ItemName(it.ItemId) + " ×" + it.Count);
                    break;
                case "GM 纹样":
                    rows.Add($"INT {g.HennaStats[0]} STR {g.HennaStats[1]} CON {g.HennaStats[2]} MEN {g.HennaStats[3]} DEX {g.HennaStats[4]} WIT {g.HennaStats[5]}");
                    foreach (int h in g.Hennas) rows.Add("纹样 " + h);
                    break;
            }
            // The key is also the window title, so closing it removes the same "GM " entry from
            // `_open`.
            DrawRows(key, s, rows);
        }

        // ---------------------------------------------------------------
        // 请求弹窗：邀请入队、二次密码、改名、颜色、生日
        // ---------------------------------------------------------------
        private Rect Ask(float h)
        {
            // Prompts are 260 wide, centred horizontally at 30% of the screen height, and are
            // recorded in `Rects` like windows.
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            var r = new Rect((sw - 260) / 2, sh * 0.3f, 260, h);
            L2Gui.Box(r, 20f);
            Rects.Add(L2Gui.Scr(r));
            return r;
        }

        /// <summary>
        /// Shows at most one prompt per frame, in a fixed priority order: channel invite, loot-mode
        /// change, second password, forced rename, nickname colour, coupon, birthday. Each branch
        /// returns, so later prompts wait until earlier ones are answered. Answering clears the
        /// field or flag that triggered the prompt.
        /// </summary>
        private void DrawAsks(GameSession s)
        {
            // Setting InviteFrom back to null after either answer is what dismisses this prompt.
            if (!string.IsNullOrEmpty(s.Channel.InviteFrom))
            {
                var r = Ask(96);
                L2Gui.Center(new Rect(r.x, r.y + 14, r.width, 18),
                    s.Channel.InviteFrom + " 邀请你的队伍加入指挥频道", L2Gui.TextWhite);
                if (L2Gui.Button(new Rect(r.x + 24, r.y + 56, 84, 24), "同意"))
                { CommandChannelRequests.Answer(s, true); s.Channel.InviteFrom = null; }
                if (L2Gui.Button(new Rect(r.xMax - 108, r.y + 56, 84, 24), "拒绝"))
                { CommandChannelRequests.Answer(s, false); s.Channel.InviteFrom = null; }
                return;
            }
            if (!string.IsNullOrEmpty(s.PartyExtra.LootingAskFrom))
            {
                // The loot type indexes this table; a value outside it is shown as its raw number.
                string[] modes = { "各自拾取", "随机分配", "随机含拾取", "轮流分配", "轮流含拾取" };
                int t = s.PartyExtra.LootingAskType;
                var r = Ask(96);
                L2Gui.Center(new Rect(r.x, r.y + 14, r.width, 18),
                    s.PartyExtra.LootingAskFrom + " 要把分配方式改成「" + (t >= 0 && t < modes.Length ? modes[t] : t.ToString()) + "」",
                    L2Gui.TextWhite);
                if (L2Gui.Button(new Rect(r.x + 24, r.y + 56, 84, 24), "同意"))
                { PartyExtraRequests.AnswerLooting(s, true); s.PartyExtra.LootingAskFrom = null; }
                if (L2Gui.Button(new Rect(r.xMax - 108, r.y + 56, 84, 24), "不同意"))
                { PartyExtraRequests.AnswerLooting(s, false); s.PartyExtra.LootingAskFrom = null; }
                return;
            }
            LobbyExtraState le = s.LobbyExtra;
            // Pwd2Window is -1 when there is no prompt, 0 when a password must be set, and any
            // other value when one must be entered.
            if (le.Pwd2Window >= 0)
            {
                var r = Ask(130);
                L2Gui.Center(new Rect(r.x, r.y + 12, r.width, 18),
                    le.Pwd2Window == 0 ? "请设定二次密码" : "请输入二次密码" + (le.Pwd2Wrong > 0 ? $"（错 {le.Pwd2Wrong} 次）" : ""),
                    L2Gui.TextWhite);
                // Confirm does nothing while the field is empty; both confirm and cancel clear the
                // text and hide the prompt.
                _input = TextBox.Draw(new Rect(r.x + 30, r.y + 40, r.width - 60, 20), "补齐.二次密码", _input, 8, true, false);
                if (L2Gui.Button(new Rect(r.x + 24, r.y + 90, 84, 24), "确定") && _input != "")
                {
                    if (le.Pwd2Window == 0) LobbyExtraRequests.Pwd2Set(s, 0, _input, null);
                    else LobbyExtraRequests.Pwd2Verify(s, _input);
                    _input = ""; le.Pwd2Window = -1;
                }
                if (L2Gui.Button(new Rect(r.xMax - 108, r.y + 90, 84, 24), "取消")) { _input = ""; le.Pwd2Window = -1; }
                return;
            }
            if (le.NameToChange != null)
            {
                var r = Ask(96);
                L2Gui.Center(new Rect(r.x, r.y + 14, r.width, 18),
                    "「" + le.NameToChange + "」这个名字需要更改，请洽管理员。", L2Gui.TextWhite);
                if (L2Gui.Button(new Rect(r.x + (r.width - 84) / 2, r.y + 56, 84, 24), "知道了"))
                    le.NameToChange = null;
                return;
            }
            ItemExtraState ie = s.ItemExtra;
            // A nonzero item id means a colour change is pending; that id goes with the request.
            if (ie.NicknameColorItem != 0)
            {
                var r = Ask(150);
                L2Gui.Center(new Rect(r.x, r.y + 10, r.width, 18), "改称号颜色：选颜色、输入称号", L2Gui.TextWhite);
                // Ten buttons labelled 1 to 10 in two rows of five set `_colorPick` to 0 through
                // 9; it keeps the last choice between prompts.
                for (int i = 0; i < 10; i++)
                    if (L2Gui.Button(new Rect(r.x + 10 + (i % 5) * 48, r.y + 32 + (i / 5) * 26, 44, 22), (i + 1).ToString()))
                        _colorPick = i;
                _input2 = TextBox.Draw(new Rect(r.x + 10, r.y + 88, r.width - 20, 20), "补齐.称号", _input2, 16, false, false);
                if (L2Gui.Button(new Rect(r.x + 24, r.y + 116, 84, 24), "确定"))
                {
                    ItemExtraRequests.ChangeNicknameColor(s, _colorPick, _input2, ie.NicknameColorItem);
                    ie.NicknameColorItem = 0; _input2 = "";
                }
                if (L2Gui.Button(new Rect(r.xMax - 108, r.y + 116, 84, 24), "取消")) { ie.NicknameColorItem = 0; _input2 = ""; }
                return;
            }
            // This flag is set by the coupon event in `Bind` and cleared only by this prompt's
            // button.
            if (_coupon)
            {
                var r = Ask(96);
                L2Gui.Center(new Rect(r.x, r.y + 14, r.width, 18), "PC 网咖兑换券（手机版尚未开放）", L2Gui.TextWhite);
                if (L2Gui.Button(new Rect(r.x + (r.width - 84) / 2, r.y + 56, 84, 24), "关闭")) _coupon = false;
                return;
            }
            // The last prompt in the chain needs no return.
            if (_birthday)
            {
                var r = Ask(96);
                L2Gui.Center(new Rect(r.x, r.y + 14, r.width, 18), "生日快乐！礼物已寄到你的邮件箱。", L2Gui.TextGold);
                if (L2Gui.Button(new Rect(r.x + (r.width - 84) / 2, r.y + 56, 84, 24), "谢谢")) _birthday = false;
            }
        }
    }
}
