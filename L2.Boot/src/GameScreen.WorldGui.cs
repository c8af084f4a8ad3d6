/*
 * Draws the in-world interface and its helpers for one GUI event. WorldGui first raises whichever
 * window or docked panel a mouse-down lands on, by reordering the name lists _zOrder and
 * _baseZOrder. It then fills two parallel lists, draw actions and hit tests, from back to front.
 * On a mouse down or up it picks the topmost layer whose test matches; every other layer sees that
 * event as Ignore. Screen rects gathered while drawing are copied to L2Gui.MainUiRects only on
 * Repaint. BagGui and OfflinePopup draw standalone screens, and the shortcut methods supply
 * counts, cooldowns and drop handling for the shortcut bar.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.UI.Common;
using L2.UI.Hud;
using L2.UI.Windows;
using L2.Data;
using L2.State.Items;
using L2.State.Objects;
using L2.State.Shortcuts;
using L2.Actor.Effects;
using L2.World.Render;

namespace L2.Boot
{
    // World UI, bag list, offline popup and shortcut-bar callbacks.
    public sealed partial class GameScreen : MonoBehaviour
    {
        private static readonly RaycastHit[] _standHits = new RaycastHit[16];

        /// <summary>
        /// Index n gives the numeral for n, for n from 0 to 10; an index outside that range throws.
        /// </summary>
        private static readonly string[] _cnNum = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" };

        private static readonly string[] RaceNames = { "人类", "精灵", "黑暗精灵", "兽人", "矮人", "闇天使" };

        private static readonly string[] ClassDesc =
        {
            "人类的战士。力量、体力平均，各种武器、防具都能用，转职路线最多。",
            "人类的法师。精神力强，可以走攻击魔法、召唤、治疗等路线。",
            "精灵的战士。身手敏捷，命中、回避高，擅长弓箭与短剑。",
            "精灵的法师。施法快，擅长水系魔法、辅助与治疗。",
            "黑暗精灵的战士。攻击力高、体力偏低，擅长刺杀与弓箭。",
            "黑暗精灵的法师。魔法攻击力最强，擅长风系魔法与召唤。",
            "兽人的战士。体力、力量最强，可以走重装战士或徒手格斗。",
            "兽人的法师（巫师）。体力高，会图腾、诅咒与队伍增益。",
            "矮人只有战士。体力好、负重大，会采集、制作物品。",
            "",
            "闇天使只有战士。男性擅长大剑与双剑近战，女性擅长细剑与弩。",
            ""
        };

        /// <summary>
        /// Gives every list, dictionary, window object and string field a non-null starting value,
        /// so later drawing code can use them without null checks.
        /// </summary>
        public GameScreen()
        {
            _step = Step.Login;
            _host = "127.0.0.1";
            _account = "";
            _password = "";
            _status = "";
            _port = 2106;
            _cName = "";
            _made = new List<GameObject>();
            _plateOf = new Dictionary<int, NamePlates.Plate>();
            _chat = new List<string>();
            _fog = new Color(0.68235296f, 0.6745098f, 0.6431373f);
            _chatIn = "";
            _stWnd = new StatusWnd();
            _invWnd = new InventoryWnd();
            _menu = new MenuBar();
            _bar = new ShortcutBar();
            _chatWnd = new ChatWnd();
            _skWnd = new SkillWnd();
            _enWnd = new SkillEnchantWnd();
            _actWnd = new ActionWnd();
            _sysWnd = new SystemMenuWnd();
            _partyWnd = new PartyWnd();
            _petWnd = new PetWnd();
            _invite = new InviteBox();
            _questWnd = new QuestWnd();
            _psWnd = new PrivateStoreWnd();
            _shopWnd = new NpcShopWnd();
            _msWnd = new MultiSellWnd();
            _myStoreWnd = new MyStoreWnd();
            _tradeWnd = new TradeWnd();
            _whWnd = new WarehouseWnd();
            _clanWnd = new ClanWnd();
            _mapWnd = new MapWnd();
            _restartWnd = new RestartWnd();
            _confirm = new ConfirmBox();
            _ieWnd = new ItemEnchantWnd();
            _castBar = new CastBar();
            _scrMsg = new ScreenMsg();
            _itemOps = new ItemOpsWnd();
            _etcIcons = new EtcStatusIcons();
            _hennaWnd = new HennaWnd();
            _recipeWnd = new RecipeWnd();
            _friendWnd = new FriendWnd();
            _extra = new ExtraUi();
            _macroWnd = new MacroWnd();
            _pmWnd = new PartyMatchWnd();
            _ptnWnd = new PetitionWnd();
            _mallWnd = new MallWnd();
            _boardWnd = new BoardWnd();
            _refWnd = new RefineWnd();
            _attrWnd = new AttributeWnd();
            _premWnd = new PremiumWnd();
            _petInv = new PetInvPanel();
            _duelWnd = new DuelWnd();
            _fishWnd = new FishWnd();
            _olyWnd = new OlympiadWnd();
            _siegeWnd = new SiegeWnd();
            _freightWnd = new FreightWnd();
            _previewWnd = new PreviewWnd();
            _auctionWnd = new AuctionWnd();
            _manorSetWnd = new ManorSettingWnd();
            _manorWnd = new ManorWnd();
            _timerHud = new UiTimerHud();
            _evHud = new WorldEventsHud();
            _learnWnd = new AcquireSkillWnd();
            _bmWnd = new BookmarkWnd();
            _mailWnd = new MailWnd();
            _rsWnd = new RecipeShopWnd();
            _uiRects = new List<Rect>();
            _previewNote = "";
            _pvArm = "";
            _pvSelSeen = -1;
            _pvLogSel = -1;
            _pvFixAt = -1f;
            _pvPoseR = -1;
            _pvPoseL = -1;
            _obsOff = new HashSet<Renderer>();
            _coverStart = -1f;
            _tpX = int.MinValue;
            _tpY = int.MinValue;
            _raceAsked = new HashSet<string>();
            // 窗口叠放顺序：越靠后越在上面
            _zOrder = new List<string>
            {
                "状态", "道具", "技能", "技能强化", "动作", "召唤", "任务", "摊位", "商店", "兑换",
                "我的摊位", "交易", "仓库", "血盟", "地图", "物品强化", "纹样", "生产", "好友", "按键宏",
                "邮件箱", "工坊", "寻找队友", "自由传送", "诉求", "商城", "布告栏", "精炼", "取消精炼", "属性强化",
                "属性去除", "领取道具", "奥林匹亚比赛", "奥林匹亚结果", "英雄名单", "攻城资讯", "城堡一览", "要塞一览", "领地战", "货运",
                "试穿", "物品拍卖", "庄园", "庄园设定", "技能学习", "系统"
            };
            // 底板（常驻面板）的叠放顺序
            _baseZOrder = new List<string> { "选单", "聊天", "快捷栏", "队伍" };
            _bgs = new Dictionary<string, Texture2D>();
            _pvHi = 50f;
            // BagGui treats a negative _bagDragY as "no touch drag in progress" and only scrolls
            // while it is zero or more.
            _bagDragY = -1f;
        }

        /// <summary>
        /// Unsubscribes OnTier, then disposes the game inside an empty catch so an exception from
        /// Dispose cannot stop the rest of the teardown.
        /// </summary>
        private void OnDestroy()
        {
            DisplayTiers.Changed -= OnTier;
            DisplayTiers.CompleteSceneTransition();
            try { _game?.Dispose(); } catch { }
        }

        private void WorldGui()
        {
            // Returning here skips everything below, including the bag list, the HUD and all
            // windows.
            if (ScenePlayer.Playing) return;                                 // 剧情演出中
            // The bag list is drawn before L2Gui.BeginFrame and outside the layer picking below,
            // so it is not covered by the pointer routing.
            if (_showBag) BagGui();
            L2Gui.BeginFrame(0f);
            // Measured with realtimeSinceStartup, which is unaffected by Time.timeScale; a pending
            // shortcut cleared here can no longer be placed by RegisterPending's caller.
            if (_bar.Pending != null && Time.realtimeSinceStartup - _pendAt > 12f) _bar.Pending = null;  // 12 秒没释放就算了
            L2Gui.DragUpdate();
            Event ev = Event.current;

            // ---- 点哪个窗口把它提最上 ----
            bool topHit = false;
            bool hudHit = false;                                      // 栏上的：主栏、组队条
            // HUD rects are tested only while L2Gui.HudOnTop is set; a HUD hit blocks both window
            // raising and, further down, delivery of the click to every layer.
            if (ev.type == EventType.MouseDown && L2Gui.HudOnTop && _hud != null)
                foreach (Rect r in _hud.Rects)
                    if (r.Contains(ev.mousePosition)) { hudHit = true; break; }
            if (!hudHit && ev.type == EventType.MouseDown)
            {
                // _zOrder is ordered back to front, so the scan runs from the end to test the topmost
                // shown window first.
                for (int i = _zOrder.Count - 1; i >= 0; i--)
                {
                    // Wnd returns three delegates for a window name: draw it, report whether it is
                    // shown, and give its screen rect.
                    var (dr, shown, rect) = Wnd(_zOrder[i]);
                    if (!shown()) continue;
                    Rect fr = rect();
                    if (fr.Contains(ev.mousePosition)) { Front(_zOrder[i]); topHit = true; break; }
                }
            }
            if (ev.type == EventType.MouseDown && !topHit && !hudHit)          // 没点中窗口、主栏、组队条 → 看点中的是不是底板
                for (int i = _baseZOrder.Count - 1; i >= 0; i--)
                    if (BaseHit(_baseZOrder[i], ev.mousePosition))
                    {
                        string nm = _baseZOrder[i];
                        // Moving the panel to the end of _baseZOrder makes it draw last and be tested
                        // first from now on.
                        _baseZOrder.RemoveAt(i);
                        _baseZOrder.Add(nm);
                        topHit = true;
                        break;
                    }
            if (topHit) L2Gui.HudOnTop = false;                          // 点中窗口或底板后 HUD 不再置顶
            // setup[i] and hits[i] describe the same layer, so every Add to one list needs exactly
            // one matching Add to the other, in the same order.
            var setup = new List<Action>();
            var hits = new List<Func<Vector2, bool>>();

            // ---- HUD：状态、组队、目标、选单栏、快捷栏 ----
            setup.Add(() => { _castBar.Draw(_s?.Prompt); _scrMsg.Draw(_s?.Prompt); _etcIcons.Under = _hud != null ? _hud.MeRect : Rect.zero; _etcIcons.Draw(_s?.Etc); });
            hits.Add(_ => false);                                    // 读秒条 / 屏幕消息 / 状态图标不吃点击
            // Three draw actions are added here before their three hit tests below; the lists stay
            // aligned because the counts match.
            setup.Add(() => { _duelWnd.ClassName = L2text.Names.Class; _duelWnd.Draw(_s?.Duel); });
            setup.Add(() => _evHud.Draw(_s?.Events));                          // ★ 纯显示
            setup.Add(() => _timerHud.Draw(_s?.UiTimer));
            hits.Add(_ => false);                                    // —— 决斗 / 世界事件 / 计时：不吃点击
            hits.Add(_ => false);                                    // ——
            hits.Add(_ => false);                                    // ——
            setup.Add(() => { _olyWnd.DrawHud(_s?.Olympiad); _uiRects.Add(_olyWnd.CtrlRect); });   // 比赛倒计时
            hits.Add(_ => _olyWnd.CtrlRect.Contains(_));
            // The current _baseZOrder order sets both draw order and hit order for the docked panels,
            // so a panel raised above is drawn over the others.
            foreach (string nm in _baseZOrder)
                switch (nm)
                {
                    case "选单":
                        setup.Add(() => { _menu.Draw(); _uiRects.Add(_menu.ScreenRect); });
                        hits.Add(_ => BaseHit("选单", _));
                        break;
                    case "聊天":
                        setup.Add(() =>
                        {
                            _chatWnd.Draw();
                            // 移动平台上聊天窗实际铺出来的区域由 TouchRects 给出
                            if (Application.isMobilePlatform) _uiRects.AddRange(_chatWnd.TouchRects);
                            else _uiRects.Add(_chatWnd.ScreenRect);
                            // 高级服按钮挂在聊天窗旁边
                            _premWnd.DrawButton(_s?.Premium, _chatWnd.ScreenRect);
                            if (_premWnd.BtnRect.width > 0) _uiRects.Add(_premWnd.BtnRect);
                        });
                        hits.Add(_ => BaseHit("聊天", _) || _premWnd.BtnRect.Contains(_));
                        break;
                    case "快捷栏":
                        setup.Add(() =>
                        {
                            Rect menu = _menu.ScreenRect;                            // 主栏与快捷栏横向重叠时，快捷栏收到主栏上方
                            // Example: menu spans x 100–300 with yMin 600 and the bar spans x
                            // 250–500, so they overlap and BottomLimit becomes 596; without
                            // horizontal overlap, or if either width is zero, it is 0.
                            _bar.BottomLimit = (menu.width > 0 && _bar.ScreenRect.width > 0 && menu.xMax > _bar.ScreenRect.xMin && menu.xMin < _bar.ScreenRect.xMax) ? menu.yMin - 4f : 0f;
                            _bar.Draw(_s.Shortcuts);
                            _uiRects.Add(_bar.ScreenRect);
                        });
                        hits.Add(_ => BaseHit("快捷栏", _));
                        break;
                    case "队伍":
                        setup.Add(() =>
                        {
                            _partyWnd.Draw(_s.Party, _s.Pet, _s.Skills);                  // 队伍条
                            _uiRects.Add(_partyWnd.ScreenRect);
                            _uiRects.Add(_partyWnd.PetRect);                             // 宠物 / 召唤兽块
                            _uiRects.Add(_partyWnd.BuffRect);                            // 技能效果（buff 格子）块
                        });
                        hits.Add(_ => BaseHit("队伍", _));
                        break;
                }
            // Each window in _zOrder adds one draw action and one hit test, so later windows in
            // the list draw over earlier ones and are tested before them.
            foreach (string nm in _zOrder)
            {
                var (draw, shown, rect) = Wnd(nm);
                setup.Add(() =>
                {
                    if (_s == null) return;
                    draw();
                    if (shown()) _uiRects.Add(rect());
                });
                // A hidden window never claims a click, even if its rect covers the pointer.
                hits.Add(_ => shown() && rect().Contains(_));
            }

            setup.Add(() => { _invite.Draw(_s?.Party.InviteFrom); _uiRects.Add(_invite.ScreenRect); });          // 组队邀请框
            hits.Add(_ => _invite.ScreenRect.Contains(_));
            setup.Add(() => { _premWnd.DrawAlarm(); _uiRects.Add(_premWnd.AlarmRect); });                       // 高级服提醒
            hits.Add(_ => _premWnd.AlarmRect.Contains(_));
            setup.Add(() => { _fishWnd.Draw(_s?.RideFish); _uiRects.Add(_fishWnd.ScreenRect); });                    // 钓鱼窗
            hits.Add(_ => _fishWnd.ScreenRect.Contains(_));
            setup.Add(() => { _tradeWnd.DrawAsk(_s?.Deal); _uiRects.Add(_tradeWnd.AskRect); });                      // 某人请求交易
            hits.Add(_ => _tradeWnd.AskRect.Contains(_));
            setup.Add(() => { if (_s == null) return; _clanWnd.DrawInvite(_s.Clan); _uiRects.Add(_clanWnd.InviteRect); });   // 入盟邀请
            hits.Add(_ => _clanWnd.InviteRect.Contains(_));
            setup.Add(() =>
            {
                if (_s == null) return;                                       // 物品操作（点物品后出现）
                InventoryItem sel = null;
                // sel stays null when the bag window is closed, nothing is selected, or the
                // selected object is no longer in the inventory.
                if (_invWnd.Open && _invSelObj != 0) _s.Inventory.Items.TryGetValue(_invSelObj, out sel);
                _itemOps.Draw(_invWnd.ScreenRect, sel);
                _uiRects.Add(_itemOps.ScreenRect);
                _itemOps.DrawAsk();                                          // 确认框
                _uiRects.Add(_itemOps.AskRect);
            });
            hits.Add(_ => _itemOps.ScreenRect.Contains(_) || _itemOps.AskRect.Contains(_));
            setup.Add(() => { if (_s == null) return; _restartWnd.Draw(); _uiRects.Add(_restartWnd.ScreenRect); });     // 死亡提示
            hits.Add(_ => _restartWnd.ScreenRect.Contains(_));
            setup.Add(() => { if (_s == null) return; _friendWnd.DrawAsk(_s.Friends); _uiRects.Add(_friendWnd.AskRect); });   // 好友请求
            hits.Add(_ => _friendWnd.AskRect.Contains(_));
            setup.Add(() =>                                              // 其它确认框
            {
                if (_s == null) return;
                _extra.Draw(_s);
                _uiRects.AddRange(_extra.Rects);
            });
            hits.Add(_ => _extra.Hit(_));
            setup.Add(() => { if (_s == null) return; _confirm.Draw(_s.Prompt); _uiRects.Add(_confirm.ScreenRect); });   // 通用确认框（最顶）
            hits.Add(_ => _confirm.ScreenRect.Contains(_));

            // ---- 谁吃这次指针 ----
            // 点击/抬起时先逐层问命中（从最上往下），只把事件交给最上面能吃掉它的那一层；
            // 其余各层这一帧拿到的是 Ignore。拖动、悬停等其它事件照常发给全部。
            bool ptr = ev.type == EventType.MouseDown || ev.type == EventType.MouseUp;
            // -1 means no layer claimed the event, so all layers get it unchanged; -2 means the
            // HUD claimed it, so every layer gets Ignore.
            int pick = -1;
            if (ptr)
            {
                // 点中主栏 / 组队条时，所有层都拿不到这次点击
                if (hudHit) pick = -2;
                else for (int i = setup.Count - 1; i >= 0; i--)
                        if (hits[i](ev.mousePosition)) { pick = i; break; }
            }
            for (int i = 0; i < setup.Count; i++)
            {
                if (_s == null) break;                          // 会话已被某个回调清掉，剩下的不再画
                // Example: with pick = 5, layers 0–4 and 6 onward run with Ignore and only layer 5
                // sees the real MouseDown; with pick = -1 every layer sees it.
                if (ptr && pick != -1 && i != pick)
                {
                    EventType had = ev.type;
                    ev.type = EventType.Ignore;
                    setup[i]();
                    // A layer that calls Event.Use changes the type to Used, and that change is
                    // kept, so later layers see the event as consumed.
                    if (ev.type == EventType.Ignore) ev.type = had;    // 只有没碰过才还原
                }
                else setup[i]();
            }
            if (_s == null) return;      // 会话已被清掉，这一帧的矩形不入库
            if (ev.type == EventType.Repaint) { L2Gui.MainUiRects.Clear(); L2Gui.MainUiRects.AddRange(_uiRects); }   // 这一帧位置完整
            L2Gui.DrawTip();                                 // 文字提示写在最上面（不被窗口挡住）
            L2Gui.DragFinish();                              // 拖动收尾
            // Reads _s.World.Me directly; the null check at the return above guarantees _s here.
            if (_showDebug)
            {
                PlayerObject me = _s.World.Me;
                string show = $"{me.Name}　@({me.X},{me.Y},{me.Z})　周围玩家 {_s.World.CountPlayers()}、NPC {_s.World.CountNpcs()}　名字牌 {_plates?.Shown}　{_ctl?.Status}";
                if (_world != null) show += "\n已载入 " + string.Join("、", _world.Loaded.Keys) + "　画质「" + DisplayTiers.Current.Name + "」";
                if (_crowd != null) { show += "\n人物："; foreach (KeyValuePair<string, int> c in _crowd.Counts) show += $"{c.Key} {c.Value}　"; }
                // HUD 打开时把文字放在血条右侧；关了退回左上
                GUI.Label(new Rect(_hud != null && _hud.MeRect.width > 0 ? _hud.MeRect.xMax + 20f * _uiScale : 20f * _uiScale, 20f * _uiScale, Screen.width * 0.5f, 160f * _uiScale), show, _small);
            }
        }

        /// <summary>
        /// Builds a display name, e.g. an item with Enchant 3 that is equipped becomes "+3 " + name
        /// + "（装备中）"; an empty name falls back to "物品 " plus the item id.
        /// </summary>
        private static string ItemLabel(InventoryItem it)
        {
            string nm = L2text.Names.Item(it.ItemId); if (nm == "") nm = "物品 " + it.ItemId;
            if (it.Enchant > 0) nm = "+" + it.Enchant + " " + nm;
            if (it.Equipped) nm += "（装备中）";
            return nm;
        }

        /// <summary>
        /// Uses _s without a null check, so it relies on the session existing whenever _showBag is
        /// set.
        /// </summary>
        private void BagGui()
        {
            // 位置跟随尺寸缩放（右侧大致对齐），高度 = 屏高 × 0.6
            float w = 640f * _uiScale, ph = Screen.height * 0.6f;
            Rect win = Win("背包", Screen.width - w - 20f * _uiScale, 120f * _uiScale, w, ph, 0.85f);
            GUI.Label(new Rect(win.x + 10f * _uiScale, win.y + 5f * _uiScale, w, 50f * _uiScale),
                $"背包（{_s.Inventory.Items.Count} 件）　金币 {_s.Inventory.Adena}", _mid);
            // 装备中的放在最前，其余按 ID 排
            var items = new List<InventoryItem>(_s.Inventory.Items.Values);
            // Equipped items sort first, then by ascending ItemId; List.Sort is not stable, so
            // items with the same id and state may swap between frames.
            items.Sort((a, b) => a.Equipped != b.Equipped ? (a.Equipped ? -1 : 1) : a.ItemId.CompareTo(b.ItemId));
            float rh = 55f * _uiScale;                                           // 行高随缩放
            Rect outer = new Rect(win.x + 10f * _uiScale, win.y + 60f * _uiScale, w - 20f * _uiScale, win.height - 70f * _uiScale);      // 列表显示区
            // The content is at least as tall as the view, so a short list never scrolls. With _uiScale
            // = 1, 20 items need 1100 units.
            Rect content = new Rect(0, 0, outer.width - 30f * _uiScale, Mathf.Max(outer.height, items.Count * rh));         // 内容区（比显示区高才出现滚动）
            // 拖动滚动（手机长列表）
            if (Input.touchCount > 0)
            {
                Touch t = Input.GetTouch(0);
                // Touch positions have their origin at the bottom left, while GUI rects use the
                // top left, hence the y flip.
                Vector2 m = new Vector2(t.position.x, Screen.height - t.position.y);
                if (t.phase == TouchPhase.Began && outer.Contains(m)) _bagDragY = m.y;
                else if (t.phase == TouchPhase.Moved && _bagDragY >= 0) { _bagScroll.y -= (m.y - _bagDragY); _bagDragY = m.y; }
                else if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) _bagDragY = -1;
            }
            // Example: 20 items at rh 55 give 1100, and with a 600-unit view the offset is clamped
            // to 0..500; a list shorter than the view clamps to 0.
            _bagScroll.y = Mathf.Clamp(_bagScroll.y, 0, Mathf.Max(0f, content.height - outer.height));
            _bagScroll = GUI.BeginScrollView(outer, _bagScroll, content, false, true);
            float yy = 0f;
            foreach (InventoryItem it in items)
            {
                // Only rows that overlap the visible band are drawn, but yy still advances for
                // every item so the positions of later rows stay correct.
                if (yy + rh >= _bagScroll.y && yy <= _bagScroll.y + outer.height)
                {
                    Color old = GUI.color;
                    if (_bagSel == it.ObjectId) GUI.color = new Color(1f, 0.85f, 0.4f);
                    if (GUI.Button(new Rect(0, yy, content.width, 50f * _uiScale), $"{ItemLabel(it)}　×{it.Count}", _btn))
                    {
                        // A second tap on the same item within 0.4 seconds of game time uses it
                        // and clears the selection; any other tap selects that item and restarts
                        // the timer.
                        if (_bagSel == it.ObjectId && Time.time - _bagTapTime < 0.4f) { ItemRequests.Use(_s, it.ObjectId); AddChat("使用 " + ItemLabel(it)); _bagSel = 0; }
                        else { _bagSel = it.ObjectId; _bagTapTime = Time.time; }
                    }
                    GUI.color = old;
                }
                yy += rh;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Lays out in L2Gui units (screen size divided by L2Gui.S); only the GUI.Label rects pass
        /// through L2Gui.Scr, while the L2Gui drawing calls take the unscaled rects.
        /// </summary>
        private void OfflinePopup()
        {
            L2Gui.BeginFrame(0f);
            float rw = Screen.width / L2Gui.S, rh = Screen.height / L2Gui.S;
            L2Gui.Fill(new Rect(0, 0, rw, rh), new Color(0, 0, 0, 0.5f));
            // Centers a 340 by 180 box, e.g. on a 1280 by 720 unit area it starts at (470, 270).
            Rect r = new Rect((rw - 340f) / 2, (rh - 180f) / 2, 340, 180);
            L2Gui.Fill(new Rect(r.x + 3, r.y + 15, r.width - 6, r.height - 18), new Color(0.07f, 0.07f, 0.08f, 0.98f));
            L2Gui.Window(r, "离线", out bool cx);
            Rect ic = new Rect(r.x + 10, r.y + 36, 320, 98);
            L2Gui.Nine(ic, "GroupBox_DF", 6);
            L2Gui.Tex(new Rect(ic.x + 8, ic.y + 10, 32, 32), "Icon.Icon_DF_Exclamation");
            // Both font sizes scale with L2Gui.S and are rounded to whole points.
            GUIStyle t = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(12 * L2Gui.S), wordWrap = true, alignment = TextAnchor.UpperLeft };
            t.normal.textColor = L2Gui.TextGold;
            GUI.Label(L2Gui.Scr(new Rect(ic.x + 48, ic.y + 8, ic.width - 56, 18)), "你已离线", t);
            t.fontSize = Mathf.RoundToInt(11 * L2Gui.S); t.normal.textColor = L2Gui.TextWhite;
            GUI.Label(L2Gui.Scr(new Rect(ic.x + 48, ic.y + 28, ic.width - 56, ic.height - 32)), _offline, t);
            // 点确定或右上 X 都算
            if (L2Gui.Button(new Rect(r.x + 170 - 42, r.yMax - 38, 84, 27), "确定") || cx) TearDown();
        }

        /// <summary>
        /// Returns null when the shortcut is not a macro or no macro with that id is found.
        /// </summary>
        private string ShortcutMacroText(Shortcut sc) => sc.Type == ShortcutType.Macro ? _s?.Macros.Find(sc.Id)?.Acronym : null;
        /// <summary>
        /// Item shortcuts store an inventory object id, so the count comes from the entry with that
        /// key, or 0 if the item is gone.
        /// </summary>
        private long ShortcutItemCount(Shortcut sc) => sc.Type == ShortcutType.Item && _s.Inventory.Items.TryGetValue(sc.Id, out InventoryItem it) ? it.Count : 0;
        private float ShortcutCooldownLeft(Shortcut sc) => sc.Type == ShortcutType.Skill ? (float)_s.Skills.CooldownLeft(sc.Id) : 0;
        /// <summary>
        /// Non-skill shortcuts and skills absent from CooldownTotal report 0.
        /// </summary>
        private float ShortcutCooldownTotal(Shortcut sc) => sc.Type == ShortcutType.Skill && _s.Skills.CooldownTotal.TryGetValue(sc.Id, out int t) ? t : 0;
        private void ToggleForceAttack() { _bar.ForceOn = !_bar.ForceOn; AddChat(_bar.ForceOn ? "强制攻击：开" : "强制攻击：关"); }
        /// <summary>
        /// Registers the pending shortcut from _pendType, _pendId and _pendLv into the given slot
        /// and clears the bar's pending state.
        /// </summary>
        private void RegisterPending(int slot) { ShortcutRequests.Register(_s, _pendType, slot, _pendId, _pendLv); _bar.Pending = null; }
        /// <summary>
        /// Ignores a null drop, and a drag from the bar dropped back onto its own slot does
        /// nothing; any other drag kind is ignored.
        /// </summary>
        private void DropOnShortcut(int slot, L2Gui.DragItem d)
        {
            if (d == null) return;
            if (d.Kind == 2) { ShortcutRequests.Register(_s, ShortcutType.Skill, slot, d.Id, d.Level); _bar.Pending = null; }          // 拖技能
            else if (d.Kind == L2Gui.DragItem.FromBag) { ShortcutRequests.Register(_s, ShortcutType.Item, slot, d.Id, 0); _bar.Pending = null; }   // 拖物品：按 objectId 绑
            else if (d.Kind == L2Gui.DragItem.FromBar && d.FromSlot != slot)                                                                             // 拖快捷键
            {
                // 交换两条快捷键：先记下目标格里原来的，再搬过来，再搬回去
                _s.Shortcuts.Slots.TryGetValue(slot, out Shortcut was);
                // The dragged shortcut goes into the target slot first; the target's previous
                // shortcut, if any, then goes back into the source slot.
                ShortcutRequests.Register(_s, (ShortcutType)d.ScType, slot, d.Id, d.Level);
                if (was != null) ShortcutRequests.Register(_s, was.Type, d.FromSlot, was.Id, was.Level);
                else { ShortcutRequests.Delete(_s, d.FromSlot); _s.Shortcuts.Slots.Remove(d.FromSlot); }
            }
        }

    }
}
