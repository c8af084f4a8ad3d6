/*
 * Keeps a capped history of typed chat lines and draws it on each IMGUI pass as a docked chat box
 * with five tabs, an input field and a filter panel. Incoming lines go through Add or AddNpc. At
 * draw time Show tests every stored line against the current tab's Cat bitmask and the
 * command-block and system-window options, so a filter change re-filters the whole history.
 * Options are read lazily from PlayerPrefs by LoadOpts, copied into the _e* edit fields when the
 * panel opens, and written back and saved only on confirm. Submit turns the input's leading prefix
 * into a chat type and an optional whisper target, then hands the text to OnSend or OnCommand.
 */
using System.Collections.Generic;
using UnityEngine;
using L2.UI.Common;

namespace L2.UI.Windows
{
    /// <summary>
    /// 聊天：左下角的聊天窗，分页 + 输入栏 + 过滤面板.
    /// 话号约定——0普通 1喊叫 2密语 3队伍 4血盟 8交易 9同盟.
    /// </summary>
    public sealed class ChatWnd
    {
        /// <summary>
        /// Screen-space bounds rebuilt by every Draw, then widened to also cover the system window
        /// and the filter panel when those are shown.
        /// </summary>
        public Rect ScreenRect;
        /// <summary>
        /// Updated only on Repaint events; it is true while the chat input or any of the keyword
        /// fields has keyboard focus.
        /// </summary>
        public bool Focused;
        /// <summary>
        /// Arguments are the message text, the chat type and the whisper target name, which is null
        /// unless the message is a whisper.
        /// </summary>
        public System.Action<string, int, string> OnSend;
        /// <summary>
        /// Receives the whole trimmed input when it starts with '/' or '.'; no prefix parsing is
        /// done for commands.
        /// </summary>
        public System.Action<string> OnCommand;
        /// <summary>
        /// Cleared and refilled on each Draw with the settings-button area, the tab-plus-input
        /// strip and, while it is open, the filter panel.
        /// </summary>
        public readonly List<Rect> TouchRects = new List<Rect>();

        /// <summary>
        /// History cap: adding the 121st line drops the oldest, so at most 120 are kept.
        /// </summary>
        private const int Max = 120;
        /// <summary>
        /// Stores the raw chat type, not the Cat, so filtering is recomputed from the type on every
        /// draw; -1 marks system messages.
        /// </summary>
        private readonly List<(int type, string text)> _lines = new List<(int, string)>();
        private string _input = "";
        /// <summary>聊天分页——五个：全/交易/队伍/血盟/同盟。
        /// 各页的讯息过滤也不一样（交易页看不到一般闲聊）.</summary>
        private static readonly (string name, int type)[] Tabs = new[]
        {
            ("全部", 0), ("+交易", 8), ("#队伍", 3), ("@血盟", 4), ("$同盟", 9),
        };
        /// <summary>
        /// Index shared by Tabs, Prefix, _mask and _edit, which all hold five entries.
        /// </summary>
        private int _tab;
        private GUIStyle _line;
        private GUIStyle _field;

        // ─── 过滤 ───
        // 各聊天页各自一份讯息过滤，按左下的「设」开面板点.
        // 话号 15 → 「联盟司令官命令屏蔽」扣它；
        // 「系统专用窗」= 讯息转去无底座小窗（伤害/道具/系统各自一个 toggle）.
        public System.Action OnKeyword;            // 关键词命中 → 效果音（由调用方放 ChatBeep）.
        /// <summary>
        /// Reset to Rect.zero on every Draw and set by DrawFilter only while the panel is drawn.
        /// </summary>
        public Rect FilterRect;
        /// <summary>
        /// Enum order fixes the bit positions used in the masks; N is the count (13), not a
        /// category.
        /// </summary>
        private enum Cat { Normal, Shout, Clan, Ally, Union, Party, Trade, Whisper, Hero, Battle,
            System, Damage, Item, N }
        /// <summary>
        /// Indexed by (int)Cat, so its order must match the enum.
        /// </summary>
        private static readonly string[] CatName = { "一般聊天", "喊叫", "血盟频道", "同盟频道",
            "联盟聊天", "队伍频道", "买卖频道", "密语", "英雄之声", "战场聊天",
            "系统讯息", "损伤", "使用消耗性道具" };
        /// <summary>
        /// Stays null until LoadOpts runs, and LoadOpts uses that null as its only "not loaded yet"
        /// check.
        /// </summary>
        private int[] _mask;                        // 每页的过滤位（Tabs 顺序）.
        /// <summary>
        /// The two sub-toggles start true, matching the default of 1 that LoadOpts uses for them.
        /// </summary>
        private bool _optNpc, _optCmd, _optKey, _optSound, _optSysWnd, _optSysDmg = true, _optSysItem = true;
        private readonly string[] _keys = new string[3];   // 关键词 1/2/3（预设全空，自己加）.
        private bool _filterOpen;
        private int _fTab;
        /// <summary>
        /// Working copy of _mask that the filter panel edits; it is copied back only by the confirm
        /// button.
        /// </summary>
        private int[] _edit = new int[Tabs.Length];
        private bool _eNpc, _eCmd, _eKey, _eSound, _eSysWnd, _eSysDmg, _eSysItem;
        private readonly string[] _eKeys = new string[3];
        /// <summary>
        /// Parallel to Tabs; the all-messages tab has no prefix, so typing there uses its type 0.
        /// </summary>
        private static readonly string[] Prefix = { "", "+", "#", "@", "$" };

        public void Add(int type, string text)
        {
            _lines.Add((type, text));
            // One removal per add is enough because only one line is appended at a time.
            if (_lines.Count > Max) _lines.RemoveAt(0);
            // Beeps only when both the sound option and the keyword option are on, since KeyHit
            // also checks _optKey; Add does not call LoadOpts, so before options load both stay
            // false.
            if (_optSound && KeyHit(text)) OnKeyword?.Invoke();
        }

        /// <summary>NPC 台词——话号 0 搭在一般聊天下，但有自己的开关「不显示NPC台词」.</summary>
        public void AddNpc(string text) { LoadOpts(); if (!_optNpc) Add(0, text); }

        /// <summary>
        /// Example: Bit(Cat.Trade) is 1 &lt;&lt; 6 = 64.
        /// </summary>
        private static int Bit(Cat c) { return 1 << (int)c; }

        /// <summary>预设过滤（不是全开）：交易页不混进一般闲聊/战场，
        /// 血盟/同盟页不混进喊叫……发言本来就进自己发出去的那一页，不必靠这里.</summary>
        private static int DefaultMask(int tab)
        {
            // 13 categories give all = 8191, bits 0 through 12.
            const int all = (1 << (int)Cat.N) - 1;
            switch (tab)
            {
                // Clearing Damage (bit 11) and Item (bit 12) leaves 2047, so every category
                // through System stays visible.
                case 0: return all & ~Bit(Cat.Damage) & ~Bit(Cat.Item);   // 损伤/道具各有专用窗，默认不进「全部」.
                // Trade tab: 64 | 128 = 192, so only trade and whisper lines show by default.
                case 1: return Bit(Cat.Trade) | Bit(Cat.Whisper);
                case 2: return Bit(Cat.Party) | Bit(Cat.Union) | Bit(Cat.Whisper);
                case 3: return Bit(Cat.Clan) | Bit(Cat.Whisper);
                // Tab 4 lands here, as would any larger index.
                default: return Bit(Cat.Ally) | Bit(Cat.Whisper);
            }
        }

        private void LoadOpts()
        {
            if (_mask != null) return;
            _mask = new int[Tabs.Length];
            for (int i = 0; i < Tabs.Length; i++)
                _mask[i] = PlayerPrefs.GetInt("聊天过滤" + i, DefaultMask(i));
            _optNpc = PlayerPrefs.GetInt("聊天不显示NPC台词", 0) == 1;
            _optCmd = PlayerPrefs.GetInt("聊天联盟司令官屏蔽", 0) == 1;
            _optKey = PlayerPrefs.GetInt("聊天关键词", 0) == 1;
            _optSound = PlayerPrefs.GetInt("聊天关键词音", 0) == 1;
            for (int i = 0; i < 3; i++) _keys[i] = PlayerPrefs.GetString("聊天关键词" + i, "");
            _optSysWnd = PlayerPrefs.GetInt("聊天系统专用窗", 0) == 1;
            _optSysDmg = PlayerPrefs.GetInt("聊天系统专用窗损伤", 1) == 1;
            _optSysItem = PlayerPrefs.GetInt("聊天系统专用窗道具", 1) == 1;
        }

        private void SaveOpts()
        {
            // Writes every option back, then PlayerPrefs.Save flushes them to storage.
            for (int i = 0; i < Tabs.Length; i++) PlayerPrefs.SetInt("聊天过滤" + i, _mask[i]);
            PlayerPrefs.SetInt("聊天不显示NPC台词", _optNpc ? 1 : 0);
            PlayerPrefs.SetInt("聊天联盟司令官屏蔽", _optCmd ? 1 : 0);
            PlayerPrefs.SetInt("聊天关键词", _optKey ? 1 : 0);
            PlayerPrefs.SetInt("聊天关键词音", _optSound ? 1 : 0);
            for (int i = 0; i < 3; i++) PlayerPrefs.SetString("聊天关键词" + i, _keys[i] ?? "");
            PlayerPrefs.SetInt("聊天系统专用窗", _optSysWnd ? 1 : 0);
            PlayerPrefs.SetInt("聊天系统专用窗损伤", _optSysDmg ? 1 : 0);
            PlayerPrefs.SetInt("聊天系统专用窗道具", _optSysItem ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>系统专用窗：
        /// 开了就把损伤/道具/系统讯息「彻底不发进聊天」——去无底座小窗，不占聊天几行.</summary>
        private bool ToSysWnd(int t, string text)
        {
            // Only type -1 can be diverted; with the option off, nothing leaves the chat stream.
            if (!_optSysWnd || t != -1) return false;
            int c = CatOf(t, text);
            // Plain system lines are always diverted while the window is on; damage and item lines
            // only when their sub-toggle is also on.
            return c == (int)Cat.System
                || (c == (int)Cat.Damage && _optSysDmg)
                || (c == (int)Cat.Item && _optSysItem);
        }

        /// <summary>话号 → 过滤位；回 -1 = 不认识，照显示.</summary>
        private static int CatOf(int t, string text)
        {
            switch (t)
            {
                case 0: return (int)Cat.Normal;
                case 1: return (int)Cat.Shout;
                case 2: return (int)Cat.Whisper;
                case 3: return (int)Cat.Party;
                case 4: return (int)Cat.Clan;
                case 8: return (int)Cat.Trade;
                case 9: return (int)Cat.Ally;
                case 15:
                // Types 15 and 16 share the Union bit; only 15 can also be blocked by the
                // command-block option in Show.
                case 16: return (int)Cat.Union;
                case 17: return (int)Cat.Hero;
                case 20: return (int)Cat.Battle;
                case -1:    // 系统讯息：损伤/道具各有开关，其余归系统讯息.
                    // The damage check runs first, so a line that contains both the damage text
                    // and the item text counts as Damage.
                    if (text != null && text.Contains("伤害")) return (int)Cat.Damage;
                    if (text != null && (text.StartsWith("使用了") || text.Contains("使用了"))) return (int)Cat.Item;
                    return (int)Cat.System;
            }
            // Types not listed, for example 10 or 18, get -1 and Show always displays them,
            // whatever the tab's mask.
            return -1;        // 不认识 → 照显示.
        }

        /// <summary>这条讯息在当前聊天分页要不要显示（按原始话号）.</summary>
        private bool Show(int t, string text)
        {
            LoadOpts();
            // This check runs before any mask test, so a blocked type-15 line is hidden on every
            // tab.
            if (t == 15 && _optCmd) return false;           // 联盟司令官命令屏蔽.
            if (ToSysWnd(t, text)) return false;            // 独立的系统专用窗.
            int c = CatOf(t, text);
            if (c < 0) return true;
            int m = _mask[_tab];
            // 系统大类的两个子项（Damage/Item）有各自的独立 toggle，但要排在系统讯息总开关之后
            // ——关掉「系统讯息」两个子项也跟着不显示.
            if ((c == (int)Cat.Damage || c == (int)Cat.Item) && (m & Bit(Cat.System)) == 0) return false;
            // Example: on tab 0 with mask 2047 a system line (bit 10) passes, while a damage line
            // (bit 11) fails here even though System is set.
            return (m & (1 << c)) != 0;
        }

        private bool KeyHit(string text)
        {
            // Plain substring match against up to three keywords; empty keyword slots are skipped.
            if (!_optKey || string.IsNullOrEmpty(text)) return false;
            foreach (var k in _keys)
                if (!string.IsNullOrEmpty(k) && text.Contains(k)) return true;
            return false;
        }

        /// <summary>
        /// Must run inside OnGUI because it reads Event.current and draws with GUI calls; LoadOpts
        /// comes first so the filters are ready.
        /// </summary>
        public void Draw()
        {
            LoadOpts();
            // 先取「左下角基准」再叠拖曳偏移，不覆盖用户拖过的位置.
            float bsH = Screen.height / L2Gui.S;
            const float extraH = 159f;               // 聊天自身高度（本体 + 输入栏 + 选项栏，不算过滤面板）.
            // The default position puts the 159-high block 4 units above the bottom edge, at x 16.
            Rect dock = L2Gui.Grip("聊天", new Rect(16f, bsH - extraH - 4f, 348f, extraH));
            ScreenRect = L2Gui.Scr(L2Gui.WithGrip(dock));
            TouchRects.Clear();
            // The message body takes the top 120 of the 159; the other 39 are the 21-high tab row
            // plus the 18-high input bar.
            Rect r = new Rect(dock.x, dock.y, 348f, 120f);
            // 背景只盖聊天本体（三段拼起来，各自裁片）：
            //   A=chatting_back1  顶，高 45   B=chatting_back3  撑高，高 15   C=chatting_back4  底，高 18
            L2Gui.TexPart(new Rect(r.x, r.y, 348, 45), "ChatWnd.chatting_back1", new Rect(0, 0, 348, 45));
            // The middle slice is stretched to 57 so that 45 + 57 + 18 fills the 120-high body.
            L2Gui.TexPart(new Rect(r.x, r.y + 45, 348, 57), "ChatWnd.chatting_back3", new Rect(0, 0, 348, 15));
            L2Gui.TexPart(new Rect(r.x, r.yMax - 18, 348, 18), "ChatWnd.chatting_back4", new Rect(0, 0, 348, 18));

            int sz = Mathf.RoundToInt(10.5f * L2Gui.S);
            // Styles are built lazily here because GUI.skin is only usable inside OnGUI, and they
            // are rebuilt only when the computed font size changes.
            if (_line == null || _line.fontSize != sz)
            {
                _line = new GUIStyle(GUI.skin.label) { fontSize = sz, wordWrap = false,
                    clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleLeft };
                _field = new GUIStyle(GUI.skin.textField)
                {
                    fontSize = sz, alignment = TextAnchor.MiddleLeft,
                    normal = { background = null, textColor = new Color(0.95f, 0.93f, 0.88f) },
                    focused = { background = null, textColor = Color.white },
                    hover = { background = null },
                    padding = new RectOffset(4, 4, 0, 0),
                };
            }

            // Number of lines that fit in the body's 114 usable units of height.
            int rows = Mathf.FloorToInt((r.height - 6f) / L2Gui.V);
            var shown = new List<(int type, string text)>();
            // Scans newest to oldest and stops once the visible rows are full; filtered-out lines
            // use no row, so older matching lines can fill the space.
            for (int i = _lines.Count - 1; i >= 0 && shown.Count < rows; i--)
                if (Show(_lines[i].type, _lines[i].text)) shown.Add(_lines[i]);
            // The first (newest) line is placed at the bottom, and each later one moves up a row.
            float sy = r.yMax - 4f - L2Gui.V;           // shown 是新→旧，底行=最新.
            foreach (var it in shown)
            {
                int type = it.type;
                string text = it.text;
                _line.normal.textColor = new Color(0f, 0f, 0f, 0.9f);     // 黑色阴影.
                Rect tr = L2Gui.Scr(new Rect(r.x + 22f, sy, 320f, L2Gui.V));
                // The offset black copy is drawn first so the colored text lands on top of its
                // shadow.
                GUI.Label(new Rect(tr.x + L2Gui.S * 0.7f, tr.y + L2Gui.S * 0.7f, tr.width, tr.height), text, _line);
                // A keyword hit overrides the type color for the whole line.
                _line.normal.textColor = KeyHit(text) ? new Color(1f, 0.95f, 0.35f) : ColorOf(type);
                GUI.Label(tr, text, _line);               // 关键词命中整行发黄.
                sy -= L2Gui.V;
            }
            // 左下小齿轮——开关过滤面板；没贴图时画个「设」字钮.
            Rect opt = new Rect(dock.x + 4, r.yMax - 18, 15, 15);
            L2Gui.TexShadow(opt, _filterOpen ? "ChatWnd.Chatting_Option2" : "ChatWnd.Chatting_Option1");
            // If the option texture is missing, a filled box with a one-character label takes its
            // place.
            if (UiTex.Get("ChatWnd.Chatting_Option1") == null)
            {
                L2Gui.Fill(opt, new Color(0.25f, 0.24f, 0.2f, 0.9f));
                L2Gui.Center(opt, "设", L2Gui.TextWhite);
            }
            TouchRects.Add(L2Gui.Scr(new Rect(opt.x - 4, opt.y - 4, opt.width + 8, opt.height + 8)));
            // The clickable area is padded by 4 on each side (23 by 23); opening goes through
            // OpenFilter so the edit copies are fresh.
            if (L2Gui.Hit(L2Gui.Scr(new Rect(opt.x - 4, opt.y - 4, opt.width + 8, opt.height + 8))))
            { if (_filterOpen) _filterOpen = false; else OpenFilter(); }
            // 话号分页 + 输入栏并排（切分页 = 加减这页的聊天讯息种类 + 换个默认话号前缀）.
            //   底框 = chatting_back2（高 18）.
            float ty = r.yMax;
            // 39 = the 21-high tab row plus the 18-high input bar.
            TouchRects.Add(L2Gui.Scr(new Rect(dock.x, ty, 348, 39)));
            L2Gui.Fill(new Rect(dock.x, ty, 348, 21), new Color(0.08f, 0.08f, 0.07f, 0.55f));   // 分页列的底色.
            // 分页列 = chatting_tab1/2（各宽 64），高裁到 21.
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Tabs are 64 wide on a 66 pitch, so the fifth one ends at x 330, inside the 348
                // width.
                Rect tr = new Rect(dock.x + 2 + i * 66, ty, 64, 21);
                L2Gui.TexPart(tr, i == _tab ? "ChatWnd.chatting_tab1" : "ChatWnd.chatting_tab2", new Rect(0, 0, 64, 21));
                L2Gui.Center(tr, Tabs[i].name, i == _tab ? L2Gui.TextWhite : L2Gui.TextGray);
                // SetTab also swaps the prefix at the front of the current input.
                if (L2Gui.Hit(L2Gui.Scr(tr))) SetTab(i);
            }
            Rect fr = new Rect(dock.x, ty + 21, 348, 18);
            L2Gui.TexPart(fr, "ChatWnd.chatting_back2", new Rect(0, 0, 348, 18));
            GUI.SetNextControlName("聊天输入");
            Event ev = Event.current;
            // Enter is caught before TextField runs and the event is consumed, so the field never
            // handles it; this only happens while the chat input has focus.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter
                                                 || ev.character == '\n') && GUI.GetNameOfFocusedControl() == "聊天输入")
            { Submit(); ev.Use(); }
            // Input is capped at 200 characters.
            _input = GUI.TextField(L2Gui.Scr(fr), _input ?? "", 200, _field);
            if (ev.type == EventType.Repaint)
                Focused = GUI.GetNameOfFocusedControl() == "聊天输入"
                          || GUI.GetNameOfFocusedControl().StartsWith("聊天关键词");

            // 系统专用窗：
            // 损伤/道具/系统讯息彻底不发进聊天流，去这里——聊天上方漂浮的纯文字小窗，不托底、不挡人.
            if (_optSysWnd)
            {
                // Floats directly above the body: 73 high with a 2-unit gap.
                Rect os = new Rect(r.x, r.y - 73f - 2f, 348, 73f);
                L2Gui.Fill(os, new Color(0.03f, 0.03f, 0.03f, 0.55f));
                var sys = new List<string>();
                // Keeps at most the 5 newest diverted lines, using the same newest-first scan as
                // the body.
                for (int i = _lines.Count - 1; i >= 0 && sys.Count < 5; i--)
                    if (ToSysWnd(_lines[i].type, _lines[i].text)) sys.Add(_lines[i].text);
                float y2 = os.yMax - 4f - L2Gui.V;
                foreach (var st in sys)
                {
                    Rect tr = L2Gui.Scr(new Rect(os.x + 6, y2, 336, L2Gui.V));
                    _line.normal.textColor = ColorOf(-1);
                    GUI.Label(tr, st, _line);
                    y2 -= L2Gui.V;
                }
                Rect s1 = ScreenRect, s2 = L2Gui.Scr(os);
                // Union of the chat bounds and the system window bounds.
                ScreenRect = Rect.MinMaxRect(Mathf.Min(s1.xMin, s2.xMin), Mathf.Min(s1.yMin, s2.yMin),
                    Mathf.Max(s1.xMax, s2.xMax), Mathf.Max(s1.yMax, s2.yMax));
            }

            // 过滤面板（对照 chatting_config）：整窗 Box 底、区块 = GroupBox.GroupBox_DF.
            FilterRect = Rect.zero;
            if (_filterOpen) DrawFilter(dock);
            // _filterOpen is checked again because confirm or cancel inside DrawFilter can close
            // the panel during this same call.
            if (_filterOpen && FilterRect.width > 0f)
            {
                TouchRects.Add(FilterRect);
                Rect bb=ScreenRect,bv=FilterRect;ScreenRect=Rect.MinMaxRect(Mathf.Min(bb.xMin,bv.xMin),Mathf.Min(bb.yMin,bv.yMin),Mathf.Max(bb.xMax,bv.xMax),Mathf.Max(bb.yMax,bv.yMax));
            }
        }

        private void OpenFilter()
        {
            LoadOpts();
            // Snapshots the live settings so that cancel can drop every edit.
            System.Array.Copy(_mask, _edit, _mask.Length);
            _eNpc = _optNpc; _eCmd = _optCmd; _eKey = _optKey; _eSound = _optSound;
            _eSysWnd = _optSysWnd; _eSysDmg = _optSysDmg; _eSysItem = _optSysItem;
            for (int i = 0; i < 3; i++) _eKeys[i] = _keys[i];
            // The panel always opens on the channel-filter page.
            _fTab = 0;
            _filterOpen = true;
        }

        /// <summary>复选框行（暗底方框+勾，行本身就能点）.</summary>
        private bool Check(Rect r, string label, bool on)
        {
            // A 12-square box centered vertically in the row.
            Rect box = new Rect(r.x, r.y + (r.height - 12f) / 2f, 12f, 12f);
            L2Gui.Fill(box, new Color(0.05f, 0.05f, 0.04f, 0.9f));
            L2Gui.Inset(box);
            if (on) L2Gui.Center(new Rect(box.x - 1f, box.y - 2f, 15f, 15f), "√", new Color(0.95f, 0.92f, 0.8f));
            L2Gui.Label(new Rect(r.x + 17f, r.y, r.width - 17f, r.height), label, L2Gui.TextWhite);
            // Hit area is the row padded by 3; the flipped value is returned, so the caller must
            // store it for the click to stick.
            if (L2Gui.Hit(L2Gui.Scr(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6)))) on = !on;
            return on;
        }

        /// <summary>过滤面板——两页：聊天频道过滤 / 聊天选项；按「确定」才写回并存档.</summary>
        private void DrawFilter(Rect chat)
        {
            const float W = 242f, H = 292f;
            // Placed above the chat with a 4-unit gap and clamped to y 0 so it never goes off the
            // top.
            Rect p = new Rect(chat.x, chat.y - H - 4f, W, H);
            if (p.y < 0) p.y = 0;
            FilterRect = L2Gui.Scr(p);
            L2Gui.Box(p, 20);
            L2Gui.Nine(new Rect(p.x + 3, p.y + 5 + 23, 236, 230), "tab.Tab_DF_bg", 8);
            if (L2Gui.Tab(new Rect(p.x + 11, p.y + 5, 102, 23), "聊天频道过滤", _fTab == 0)) _fTab = 0;
            if (L2Gui.Tab(new Rect(p.x + 114, p.y + 5, 102, 23), "聊天选项", _fTab == 1)) _fTab = 1;
            Rect gb = new Rect(p.x + 9, p.y + 32, 224, 219);                // GroupBox 区.
            if (_fTab == 0)
            {
                // Edits the mask of the chat tab currently selected, not the panel page; switching
                // chat tabs while the panel is open edits another tab's copy.
                int m = _edit[_tab];
                Rect head = new Rect(gb.x + 8, gb.y + 1, 210, 16);           // 区段标题条.
                // Strips the tab's prefix symbol from its name for the heading.
                L2Gui.Head(head, Tabs[_tab].name.TrimStart('+','#','@','$') + "聊天过滤功能");
                L2Gui.Nine(new Rect(gb.x, gb.y + 19, 224, 154), "GroupBox.GroupBox_DF", 3);
                L2Gui.Label(new Rect(gb.x + 7, gb.y + 24, 100, 14), "频道讯息", L2Gui.TextGold);
                // 两列各钉一个 X.
                Cat[] left = { Cat.Normal, Cat.Shout, Cat.Clan, Cat.Ally, Cat.Union };
                Cat[] mid = { Cat.Party, Cat.Trade, Cat.Whisper, Cat.Hero, Cat.Battle };
                for (int k = 0; k < 5; k++)
                {
                    // Check draws the row and returns its possibly flipped state, and Toggle folds
                    // that state back into the mask bit.
                    m = Toggle(m, left[k], Check(new Rect(gb.x + 18, gb.y + 43 + k * 17, 100, 14), CatName[(int)left[k]], (m & Bit(left[k])) != 0));
                    m = Toggle(m, mid[k], Check(new Rect(gb.x + 126, gb.y + 43 + k * 17, 98, 14), CatName[(int)mid[k]], (m & Bit(mid[k])) != 0));
                }
                m = Toggle(m, Cat.System, Check(new Rect(gb.x + 8, gb.y + 134, 120, 14), CatName[(int)Cat.System], (m & Bit(Cat.System)) != 0));
                m = Toggle(m, Cat.Damage, Check(new Rect(gb.x + 18, gb.y + 152, 100, 14), CatName[(int)Cat.Damage], (m & Bit(Cat.Damage)) != 0));
                m = Toggle(m, Cat.Item, Check(new Rect(gb.x + 126, gb.y + 152, 98, 14), CatName[(int)Cat.Item], (m & Bit(Cat.Item)) != 0));
                // Only the edit copy changes; _mask stays untouched until confirm.
                _edit[_tab] = m;
                // 「聊天窗分配」：只提示当前设定的是哪个分页.
                L2Gui.Nine(new Rect(gb.x, gb.y + 177, 224, 40), "GroupBox.GroupBox_DF", 3);
                L2Gui.Label(new Rect(gb.x + 8, gb.y + 180, 210, 14), "聊天窗分配", L2Gui.TextGold);
                L2Gui.Label(new Rect(gb.x + 8, gb.y + 198, 210, 14), "现在设定的是「" + Tabs[_tab].name + "」分页（先点聊天分页再按锤子）", L2Gui.TextGray);
            }
            else
            {
                // 区段分两块：系统信息专用窗 / 其余选项.
                L2Gui.Nine(new Rect(gb.x, gb.y, 224, 45), "GroupBox.GroupBox_DF", 3);
                // Option rows write only to the _e* copies, like the channel bits.
                _eSysWnd = Check(new Rect(gb.x + 7, gb.y + 5, 210, 14), "使用系统信息专用窗", _eSysWnd);
                _eSysDmg = Check(new Rect(gb.x + 18, gb.y + 24, 100, 14), "损伤", _eSysDmg);
                _eSysItem = Check(new Rect(gb.x + 110, gb.y + 24, 112, 14), "使用消耗性道具", _eSysItem);
                L2Gui.Nine(new Rect(gb.x, gb.y + 49, 224, 45), "GroupBox.GroupBox_DF", 3);   // 第二块.
                _eNpc = Check(new Rect(gb.x + 7, gb.y + 54, 200, 14), "不显示NPC台词", _eNpc);
                _eCmd = Check(new Rect(gb.x + 7, gb.y + 74, 200, 14), "联盟司令官命令屏蔽", _eCmd);
                _eKey = Check(new Rect(gb.x + 7, gb.y + 104, 200, 14), "关键词过滤（含这些字的讯息亮黄）", _eKey);
                for (int i = 0; i < 3; i++)       // 三个关键词（预设全空，自己输入——点它 = 文本框）.
                {
                    Rect ef = new Rect(gb.x + 18, gb.y + 123 + i * 23, 148, 18);
                    L2Gui.Fill(ef, new Color(0.03f, 0.03f, 0.03f, 0.9f));
                    L2Gui.Inset(ef);
                    GUI.SetNextControlName("聊天关键词" + i);
                    // Each field is named so Draw's focus test counts it as chat focus; 20
                    // characters at most.
                    _eKeys[i] = GUI.TextField(L2Gui.Scr(ef), _eKeys[i] ?? "", 20, _field);
                    // Clears only the edit copy of that keyword slot.
                    if (L2Gui.Button(new Rect(gb.x + 167, gb.y + 119 + i * 23, 58, 25), "原始设定")) _eKeys[i] = "";
                }
                _eSound = Check(new Rect(gb.x + 18, gb.y + 192, 200, 14), "效果音提示", _eSound);
            }
            if (L2Gui.Button(new Rect(p.x + 37f, p.y + 259, 84, 27), "确定"))
            {
                // Copies all five tabs' edited masks, so edits made on several tabs in one session
                // commit together.
                System.Array.Copy(_edit, _mask, _mask.Length);
                _optNpc = _eNpc; _optCmd = _eCmd; _optKey = _eKey; _optSound = _eSound;
                _optSysWnd = _eSysWnd; _optSysDmg = _eSysDmg; _optSysItem = _eSysItem;
                // Keywords are trimmed on commit, so a keyword that is only spaces becomes empty
                // and never matches.
                for (int i = 0; i < 3; i++) _keys[i] = (_eKeys[i] ?? "").Trim();
                SaveOpts();
                _filterOpen = false;
            }
            // Discards the edits; the next OpenFilter takes a fresh snapshot.
            if (L2Gui.Button(new Rect(p.x + 123f, p.y + 259, 84, 27), "取消")) _filterOpen = false;
        }

        /// <summary>
        /// Example: Toggle(192, Cat.Trade, false) gives 128.
        /// </summary>
        private static int Toggle(int m, Cat c, bool on) { return on ? m | Bit(c) : m & ~Bit(c); }

        /// <summary>话号 → 颜色.</summary>
        private static Color ColorOf(int t)
        {
            // Keyed by the raw chat type, not Cat; types 0, 15, 16 and 20 fall through to the
            // default color.
            switch (t)
            {
                case -1: return new Color(0.8f, 0.78f, 0.62f);  // 系统讯息——米金.
                case 1:  return new Color(1f, 0.55f, 0.25f);    // 喊叫.
                case 2:  return new Color(1f, 0.45f, 0.85f);    // 密语（深粉）.
                case 3:  return new Color(0.35f, 0.95f, 0.35f); // 队伍.
                case 4:  return new Color(0.5f, 0.75f, 1f);     // 血盟.
                case 8:  return new Color(1f, 0.6f, 0.75f);     // 交易（粉）.
                case 9:  return new Color(0.55f, 1f, 0.7f);     // 同盟.
                case 10: case 18: return new Color(0.4f, 0.95f, 1f);
                case 17: return new Color(0.45f, 0.6f, 1f);
                default: return new Color(0.95f, 0.93f, 0.88f); // 普通聊天.
            }
        }

        private void SetTab(int i)
        {
            _tab = i;
            string cur = _input ?? "";
            // Removes one leading prefix character, '!' included though no tab uses it. Example:
            // "#hi" followed by switching to tab 3 becomes "@hi".
            if (cur.Length > 0 && "!+#@$".IndexOf(cur[0]) >= 0) cur = cur.Substring(1);   // 换前缀.
            _input = Prefix[i] + cur;
        }

        private void Submit()
        {
            string s = (_input ?? "").Trim();
            // The input is reset to the tab's prefix before the empty check, so an empty
            // submission also restores the prefix.
            _input = Prefix[_tab];            // 清空但保留当前页话号（连发同一话号）.
            if (s == "") return;
            // Commands are matched before prefix parsing, so "/x" is never sent as chat.
            if (s.StartsWith("/") || s.StartsWith(".")) { OnCommand?.Invoke(s); return; }

            // 前缀 = 话号（喊叫/买卖/队伍/血盟/同盟）；"名字 = 密语；其余走当前页话号.
            int type = Tabs[_tab].type;
            string to = null;
            // s is non-empty here because of the earlier empty check.
            switch (s[0])
            {
                case '!': type = 1; s = s.Substring(1); break;
                case '+': type = 8; s = s.Substring(1); break;
                case '#': type = 3; s = s.Substring(1); break;
                case '@': type = 4; s = s.Substring(1); break;
                case '$': type = 9; s = s.Substring(1); break;
                case '"':
                    // The name needs at least one character: in "\"Bob hi" the space is at 4, so
                    // the target is "Bob" and the text is "hi"; with no space, the tab's type and
                    // the leading quote remain.
                    if (s.IndexOf(' ') is int sp && sp > 1)
                    { type = 2; to = s.Substring(1, sp - 1); s = s.Substring(sp + 1); }
                    break;
            }
            s = s.Trim();
            // A prefix with nothing after it, such as "#", ends up empty here and is not sent.
            if (s != "" && s.Length > 0) OnSend?.Invoke(s, type, to);
        }
    }
}
