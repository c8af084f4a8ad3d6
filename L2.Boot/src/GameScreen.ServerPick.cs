/*
 * Turns the choice of a game server into a live session and wires that session to the screen.
 * PickServer asks the login connection for an entry ticket, then builds a GameClient and a
 * GameSession around it. Next it attaches session events that open windows, write chat or move
 * _step and _status, and it points each window's callbacks at the request helper that sends the
 * matching packet. All of this wiring must finish before ConnectAsync runs, because packets start
 * arriving as soon as the connection is up. Any failure, whether at selection or at connect,
 * returns the screen to the login step with a message.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using L2.Data;
using L2.Net.Game;
using L2.Net.Login;
using L2.State.Chat;
using L2.State.Combat;
using L2.State.Henna;
using L2.State.Lobby;
using L2.State.Recipe;
using L2.UI.Windows;
using L2.State.Objects;
using L2.State.Trade;
using L2.State.Shortcuts;
using UnityEngine;

namespace L2.Boot;

public sealed partial class GameScreen : MonoBehaviour
{
    /// <summary>
    /// Runs as a fire-and-forget task from the server list. The _s and _game fields it sets are the
    /// ones every other GameScreen part uses once the player is in the lobby or the world.
    /// </summary>
    async Task PickServer(int id)
    {
        // Set before the first await, so the screen shows the connecting state while the login
        // server answers.
        _step = Step.Connecting;
        _status = $"进服务器 #{id} …";
        try
        {
            // The ticket is only used once, by ConnectAsync at the end. With
            // CancellationToken.None, leaving the screen cannot abort this wait.
            var ticket = await _login.SelectServerAsync(id, System.Threading.CancellationToken.None);
            _game = new GameClient();
            // A disconnect caused by our own teardown sets _tearing first, so it is not reported
            // as a lost connection.
            _game.Disconnected += why =>
            {
                if (_tearing) return;               // 自己离线在先，那才是用户操作
                GoOffline($"与服务器的连线中断（{why}）");
            };
            // Every session log line goes to the Unity console. Lines starting with the dialogue
            // prefix also go to chat, but only while the debug toggle is on.
            _s = new L2.State.GameSession(_game) { Log = m =>
            {
                UnityEngine.Debug.Log("[游戏] " + m);
                if (_showDebug && m.StartsWith("对话")) AddChat(m);
            } };
            // 被顶号 / 被 kick：不论在列表还是世界里，都回到帐号选单（不是继续操作，
            // 否则下一个包会写进已断线的连线，会当是游戏层的崩溃）。
            _s.ServerClosed += () => GoOffline("你已离线（服务器要求离线：可能是同一个帐号在别处登录，或服务器关闭）");
            // Fires whenever the server sends the character list: on first arrival, and again
            // after a create or delete.
            _s.Lobby.ListChanged += () =>
            {
                // Once a character has been picked or the world is loaded, a late list refresh
                // must not pull the screen back to character selection.
                if (_step == Step.World || _step == Step.Entering) return;
                _step = Step.Chars; _status = "";
                // Keeps the old selection inside the new list. With 3 characters and _sel 5 it
                // becomes 2; with an empty list Max(0,-1) gives 0.
                _sel = Mathf.Clamp(_sel, 0, Mathf.Max(0, _s.Lobby.Characters.Count - 1));
                // 默认停在“最近在玩”那个——老玩家十有八九要选它，按钮停的位置就对。
                var chars = _s.Lobby.Characters;
                // The first character flagged LastUsed overrides the clamped index. If none is
                // flagged, the clamped value stays.
                for (int i = 0; i < chars.Count; i++)
                    if (chars[i].LastUsed) { _sel = i; break; }
                // -1 never matches a real index, so the preview code sees a change and rebuilds
                // even when _sel kept its old value.
                _pvSelSeen = -1;                // 强制把角色预览重置到当前选中的那个
                // 把名单上每个角色的预览都建好缓存——第二次进相遇点就直接出现，不再现做现等。
                StartCoroutine(PreloadChars());
            };
            // Asks for a fresh list instead of adding the new character locally. The reply comes
            // back through ListChanged, which moves the selection and the previews.
            _s.Lobby.Created += () => { _status = "建角成功"; CreateRequests.RequestList(_s); };
            _s.Lobby.CreateFailed += why => _status = LobbyState.CreateFailText(why);
            _s.Lobby.DeleteFailed += why => _status = $"删角失败（{why}）";
            // Moving to Entering here is what makes the ListChanged guard above ignore later list
            // packets.
            _s.Lobby.CharacterSelected += c => { _step = Step.Entering; _status = $"进入世界：{c.Name} …"; };
            // 进世界包到 → 建世界（建完显示游戏画面）
            _s.World.EnteredWorld += () => StartCoroutine(BuildWorld());
            // 上次离线前若在“设置摊位”，重连后服务器会把我们直接放进摊位状态。
            // 不发关闭的包就关不掉——精灵永远摆在那儿。
            _s.World.EnteredWorld += () =>
            {
                // Returns when there is no own character yet or its StoreType is 0. Otherwise it
                // captures that character as me.
                if (_s.World.Me is not { StoreType: not 0 } me) return;
                // Store type 3 sends byte 156, type 5 sends 188, and any other non-zero type sends
                // 150.
                byte op = me.StoreType == 3  ? (byte)156
                        : me.StoreType == 5  ? (byte)188
                        : (byte)150;
                // The packet is the opcode byte alone, with no body.
                _s.Net.Send(new[] { op });
                AddChat("（上次离线留下的摊位已收起）");
            };
            // 服务器说“打开 NPC 对话窗”——用它自己的 HTML 原文。
            _s.Npc.Opened        += OnNpcHtml;
            _s.QuestExtra.TutorialClosed += () => { if (_dlg != null && _dlg.Visible) _dlg.Close(); };
            // 服务器带「打开」的道具清单：像选单「道具」一样开背包。
            _s.Inventory.OpenWindowRequested += show => { _invWnd.Open = show; Front("道具"); };
            // 游戏服拒绝认证（0x0A）：原因当离线原因显示（之后服务器会断线）。
            _s.LobbyExtra.LoginFailed += r => GoOffline("游戏服认证失败（原因 " + r + "）");
            // Looks up the stall owner's name among the known objects. If the owner is not loaded,
            // the name is empty rather than an error.
            _s.Store.Opened      += () => { _psWnd.StoreName = _s.World.All.TryGetValue(_s.Store.StoreId, out var obj) ? obj.Name : ""; _psWnd.Open = true; Front("摊位"); };
            _psWnd.ItemName    = L2text.Names.Item;
            // A list with sells but no buys opens on tab 1. Otherwise an already open window keeps
            // its tab and a closed one starts on tab 0. Example: Buy 0 and Sell 4 gives tab 1; Buy
            // 2, window closed, gives 0.
            _s.Shop.Opened       += () => { _shopWnd.Tab = _s.Shop.Buy.Count == 0 && _s.Shop.Sell.Count > 0 ? 1 : (_shopWnd.Open ? _shopWnd.Tab : 0); _shopWnd.Open = true; Front("商店"); };
            _s.Shop.MsOpened     += () => { _msWnd.Open = true; Front("兑换"); };
            _shopWnd.ItemName  = L2text.Names.Item;
            _msWnd.ItemName    = L2text.Names.Item;
            // 身上几件：装备着的不计。
            _msWnd.Have        = itemId =>
            {
                // Adds up Count over every unequipped stack of the item. Two stacks of 5 and 10
                // report 15; a worn copy adds nothing.
                long n = 0; foreach (var it in _s.Inventory.Items.Values)
                    if (it.ItemId == itemId && !it.Equipped) n += it.Count;
                return n;
            };
            // _s.Shop.ListId is read when the player clicks, not when the lambda is made, so the
            // list currently open is the one used.
            _shopWnd.OnBuy     = list => L2.State.Trade.ShopRequests.Buy(_s, _s.Shop.ListId, list);
            _shopWnd.OnSell    = list => L2.State.Trade.ShopRequests.Sell(_s, _s.Shop.ListId, list);
            _shopWnd.OnRefund  = list => L2.State.Trade.ShopRequests.Refund(_s, _s.Shop.ListId, list);
            _msWnd.OnChoose    = (lid, eid, n) => L2.State.Trade.ShopRequests.MultiSell(_s, lid, eid, n);
            _s.MyStore.Opened         += () =>
            {
                // 店牌词：上次摆摊用的那句非空才预填，
                // 省得直接点“开始”时把以前那句又敲一遍。
                if (_s.World.Me is { } me && !string.IsNullOrEmpty(me.StoreMsg))
                    _myStoreWnd.Msg = me.StoreMsg.StartsWith("~MC") && me.StoreMsg.Length >= 5 && me.StoreMsg[4]=='~'
                        ? me.StoreMsg[5..] : me.StoreMsg;
                _myStoreWnd.Open = true; Front("我的摊位");
            };
            _myStoreWnd.ItemName      = L2text.Names.Item;
            _myStoreWnd.OnStart       = (sell, pkg, msg, list) =>
            {
                L2.State.Trade.MyStoreRequests.Start(_s, sell, pkg, msg, list);
                // Stores the typed message on our own object so the next opening prefills it. An
                // empty message leaves the old one in place.
                if (_s.World.Me is { } me && !string.IsNullOrEmpty(msg)) me.StoreMsg = msg;
            };
            _myStoreWnd.OnQuit        = sell => L2.State.Trade.MyStoreRequests.Quit(_s, sell);
            _myStoreWnd.OnClose       = m =>
            {
                // When a running stall with listed items is closed, it is restarted with its
                // earlier package flag, message and items. In every other case the stall mode is
                // quit.
                if (m.WasRunning && m.Listed.Count > 0)
                {
                    L2.State.Trade.MyStoreRequests.Start(_s, m.Selling, m.PrevPackage, m.PrevMsg, m.Listed);
                    if (_s.World.Me is { } me) me.StoreMsg = m.PrevMsg;
                }
                else L2.State.Trade.MyStoreRequests.Quit(_s, m.Selling);
            };
            // Fires on every trade change. The window is only brought forward while a partner id
            // is set (non-zero).
            _s.Deal.Changed      += () => { if (_s.Deal.Partner != 0) Front("交易"); };
            // Unknown object ids give an empty name.
            _tradeWnd.NameOf   = objId => _s.World.All.TryGetValue(objId, out var obj) ? obj.Name : "";
            _tradeWnd.ItemName = L2text.Names.Item;
            _tradeWnd.OnAnswer = yes => TradeRequests.Answer(_s, yes);
            _tradeWnd.OnAdd    = (obj, n) => TradeRequests.Add(_s, obj, n);
            _tradeWnd.OnConfirm = ok => TradeRequests.Confirm(_s, ok);
            _s.Warehouse.Opened  += () => { _whWnd.Open = true; Front("仓库"); };
            _whWnd.ItemName    = L2text.Names.Item;
            _whWnd.OnSend      = (dep, list) => WarehouseRequests.Send(_s, dep, list);
            // Same unequipped-stack total as the exchange window uses, for the private stall's
            // count checks.
            _psWnd.HaveCount   = itemId =>
            {
                // 背包里同一类不一定只有一件：同一种石头也可能分着几条，
                // 分别看会报“只有5颗”，可明明是15颗。
                long n = 0; foreach (var it in _s.Inventory.Items.Values)
                    if (it.ItemId == itemId && !it.Equipped) n += it.Count;
                return n;
            };
            // The stall id is read at click time from the stall that is currently open.
            _psWnd.OnBuy       = list => StoreRequests.Buy(_s, _s.Store.StoreId, list);
            _psWnd.OnSell      = list => StoreRequests.Sell(_s, _s.Store.StoreId, list);
            // 系统消息写到聊天窗里看。
            _s.Chat.SystemMessage += m =>
            {
                var p = new System.Collections.Generic.List<string>();
                // Each message parameter goes through ParamText before the text is filled from the
                // system message table by id.
                foreach (var x in m.Params) p.Add(ParamText(x));
                AddChat(L2text.Names.SysMsg(m.Id, p));
            };
            // 各频道的聊天都进聊天窗；NPC 说的走 AddNpc（「不显示NPC台词」）。
            _s.Chat.Said += l => { string t = (string.IsNullOrEmpty(l.Name) ? "" : l.Name + "：") + l.Text; if (_s.World.All.TryGetValue(l.ObjectId, out var o) && o.Kind == ObjectKind.Npc) _chatWnd.AddNpc(t); else _chatWnd.Add(l.Type, t); };
            // 死亡：一定要清——底板残留会把点击吃掉，
            // 用户就是点了“复活村庄”却什么都不发生。
            _restartWnd.Hide();
            _s.Combat.Died    += d =>
            {
                // Deaths of other objects also arrive here. Only our own ObjectId opens the
                // restart window.
                if (_s.World.Me is { } me && d.ObjectId == me.ObjectId) _restartWnd.Show(d);
            };
            _s.Combat.Revived += serial =>
            {
                // The revived id is compared with our own ObjectId, and only that match hides the
                // window.
                if (_s.World.Me is { } me && serial == me.ObjectId) _restartWnd.Hide();
            };
            // The chosen restart point is passed on unchanged to the restart request.
            _restartWnd.OnPick = point => L2.State.Combat.CombatRequests.RestartPoint(_s, point);
            // 询问框：服务器要玩家回答是/否时显示。
            _confirm.TextOf    = ask =>
            {
                // Builds the question text the same way as system messages in chat: parameters
                // through ParamText, then lookup by message id.
                var p = new System.Collections.Generic.List<string>();
                foreach (var x in ask.Msg.Params) p.Add(ParamText(x));
                return L2text.Names.SysMsg(ask.Msg.Id, p);
            };
            // The answer is sent together with the original ask object.
            _confirm.OnAnswer  = (ask, yes) => L2.State.Prompts.PromptRequests.Answer(_s, ask, yes);
            // 屏幕消息
            _scrMsg.TextOf     = m => !string.IsNullOrEmpty(m.Text) ? m.Text
                    : m.SysMsgId  > 0 ? L2text.Names.SysMsg(m.SysMsgId, m.Params)
                    : m.NpcString > 0 && L2text.NpcStrings.Text(m.NpcString, m.Params) != "" ? L2text.NpcStrings.Text(m.NpcString, m.Params)
                    : string.Join(" ", m.Params);
            _s.EnchantItem.Opened += () => Front("物品强化");
            _ieWnd.ItemName    = L2text.Names.Item;
            _ieWnd.OnPut       = obj => L2.State.Items.EnchantItemRequests.PutTarget(_s, obj);
            _ieWnd.OnPutSupport = obj => L2.State.Items.EnchantItemRequests.PutSupport(_s, obj);
            _ieWnd.OnEnchant   = () => L2.State.Items.EnchantItemRequests.Enchant(_s);
            _ieWnd.OnCancel    = () => L2.State.Items.EnchantItemRequests.Cancel(_s);
            // Both flags are checked on their own, so one Opened event can bring forward both the
            // make and cancel windows.
            _s.Refine.Opened       += () => { if (_s.Refine.MakeOpen) Front("精炼"); if (_s.Refine.CancelOpen) Front("取消精炼"); };
            _refWnd.ItemName     = L2text.Names.Item;
            _refWnd.OnPutTarget  = obj => L2.State.Refine.RefineRequests.PutTarget(_s, obj);
            _refWnd.OnPutRefiner = obj => L2.State.Refine.RefineRequests.PutRefiner(_s, obj);
            _refWnd.OnRefine     = () => L2.State.Refine.RefineRequests.Refine(_s);
            _refWnd.OnCloseMake  = () => L2.State.Refine.RefineRequests.CloseMake(_s);
            _refWnd.OnPutCancel  = obj => L2.State.Refine.RefineRequests.PutCancelItem(_s, obj);
            _refWnd.OnCancelRefine = () => L2.State.Refine.RefineRequests.CancelRefine(_s);
            _refWnd.OnCloseCancel  = () => L2.State.Refine.RefineRequests.CloseCancel(_s);
            // 属性强化/去除
            _s.Attribute.Opened += () =>
            {
                // Same pattern as refine: each open flag brings its own window forward.
                if (_s.Attribute.EnchantOpen) Front("属性强化");
                if (_s.Attribute.RemoveOpen)  Front("属性去除");
            };
            _attrWnd.ItemName     = L2text.Names.Item;
            _attrWnd.OnEnchant    = obj => L2.State.Attribute.AttributeRequests.Enchant(_s, obj);
            _attrWnd.OnCancelEnchant = () => L2.State.Attribute.AttributeRequests.CancelEnchant(_s);
            _attrWnd.OnRemove     = (obj, el) => L2.State.Attribute.AttributeRequests.Remove(_s, obj, el);
            _attrWnd.OnCloseRemove = () => L2.State.Attribute.AttributeRequests.CloseRemove(_s);
            _s.Premium.Opened += () => Front("领取道具");
            _premWnd.ItemName  = L2text.Names.Item;
            // Passes both the item and the amount to withdraw.
            _premWnd.OnWithdraw = (it, n) => L2.State.Premium.PremiumRequests.Withdraw(_s, it, n);
            _premWnd.OnClose    = () => L2.State.Premium.PremiumRequests.Close(_s);
            _s.Henna.Opened += () => Front("纹样");
            _hennaWnd.Info = hennaId =>
            {
                var h = L2text.Hennas.Get(hennaId);
                // A henna id missing from the table yields three empty strings instead of null.
                return h == null ? ("", "", "") : (h.Name, h.Icon, h.Add);
            };
            _hennaWnd.ItemName = L2text.Names.Item;
            _hennaWnd.OnPick    = hennaId => HennaRequests.Info(_s, hennaId);
            _hennaWnd.OnConfirm = hennaId => HennaRequests.Confirm(_s, hennaId);
            _hennaWnd.OnClose   = () => HennaRequests.Close(_s);
            _s.Recipe.Opened += () => Front("生产");
            _recipeWnd.ItemName = L2text.Names.Item;
            // Same unequipped total, used to show how many materials the recipe window has on
            // hand.
            _recipeWnd.Have     = itemId =>
            {
                long n = 0;
                foreach (var it in _s.Inventory.Items.Values)
                    if (it.ItemId == itemId && !it.Equipped) n += it.Count;
                return n;
            };
            _recipeWnd.OnPick    = recipeId => RecipeRequests.Info(_s, recipeId);
            _recipeWnd.OnDelete  = recipeId => RecipeRequests.Delete(_s, recipeId);
            _recipeWnd.OnMake    = () => RecipeRequests.Make(_s);
            _recipeWnd.OnBack    = () => RecipeRequests.Back(_s);
            _recipeWnd.OnClose   = () => RecipeRequests.Close(_s);
            // Friend messages go to chat type 2 with a friend tag.
            _s.Friends.Said += (from, text) => _chatWnd.Add(2, "（好友）" + from + "：" + text);
            _friendWnd.ClassName = L2text.Names.Class;
            _extra.ClassName     = L2text.Names.Class;
            // Names missing from the table fall back to the kind plus the id, so skill 1234 shows
            // as "技能 1234".
            _extra.SkillName     = id => { var n = L2text.Names.Skill(id); return n != "" ? n : $"技能 {id}"; };
            _extra.ItemName      = id => { var n = L2text.Names.Item(id);  return n != "" ? n : $"物品 {id}"; };
            _extra.NpcName   = id => { var n = L2text.Names.Npc(id);   return n != "" ? n : $"NPC {id}"; };
            _extra.Chat          = AddChat;
            _friendWnd.OnInvite = n => L2.State.Friends.FriendRequests.Invite(_s, n);
            _friendWnd.OnDelete = n => L2.State.Friends.FriendRequests.Delete(_s, n);
            // The sent message is echoed into chat on our side, in the same type 2 format as
            // incoming friend messages.
            _friendWnd.OnSend   = (to, t) => { L2.State.Friends.FriendRequests.Send(_s, to, t); _chatWnd.Add(2, "（好友）→" + to + "：" + t); };
            _friendWnd.OnAnswer = yes => L2.State.Friends.FriendRequests.Answer(_s, yes);
            _pmWnd.ClassName    = L2text.Names.Class;
            // Safe before the world is loaded: it gives an empty string while the session or our
            // own object is missing.
            _pmWnd.MyName       = () => _s?.World.Me?.Name ?? "";
            _pmWnd.OnRefresh    = all => L2.State.PartyMatch.PartyMatchRequests.Open(_s, all, 0);
            _pmWnd.OnJoin       = ch => L2.State.PartyMatch.PartyMatchRequests.Join(_s, ch);
            _pmWnd.OnAuto       = () => L2.State.PartyMatch.PartyMatchRequests.AutoJoin(_s);
            _pmWnd.OnSave       = (cx,mx,lo,hi,title) => L2.State.PartyMatch.PartyMatchRequests.SaveRoom(_s, cx, mx, lo, hi, 0, title);
            _pmWnd.OnLeave      = ch => L2.State.PartyMatch.PartyMatchRequests.Leave(_s, ch);
            _pmWnd.OnDismiss    = ch => L2.State.PartyMatch.PartyMatchRequests.Dismiss(_s, ch);
            _pmWnd.OnOust       = ch => L2.State.PartyMatch.PartyMatchRequests.Oust(_s, ch);
            _pmWnd.OnWaitList   = () => L2.State.PartyMatch.PartyMatchRequests.WaitList(_s, 1, 85);
            _pmWnd.OnInviteRoom  = n => L2.State.PartyMatch.PartyMatchRequests.Invite(_s, n);
            _pmWnd.OnInviteParty = n => L2.State.Party.PartyRequests.Invite(_s, n, 0);
            // Closing the window only leaves the waiting list when we are not in a room; a room
            // member closing it sends nothing.
            _pmWnd.OnClose      = () => { if (_s.PartyMatch.MyRoom == null) L2.State.PartyMatch.PartyMatchRequests.ExitWaiting(_s); };
            _s.PartyMatch.Opened += () => { _pmWnd.Open = true; Front("寻找队友"); };
            _boardWnd.OnAction  = action => L2.State.Npc.NpcRequests.Click(_s, action);
            _boardWnd.Log       = t => _s.Log(t);
            // The board window gets the HTML, its links and the serial in one call.
            _s.Board.Opened += () => { _boardWnd.Show(_s.Board.Html, _s.Board.Links, _s.Board.Serial); Front("布告栏"); };
            _s.Board.Hidden += () => _boardWnd.Close();
            _ptnWnd.OnSend      = (t,ty) => L2.State.Board.BoardRequests.Petition(_s, t, ty);
            _mallWnd.ItemName   = L2text.Names.Item;
            _mallWnd.NeedInfo   = product => L2.State.Mall.MallRequests.Info(_s, product);
            _s.Mall.Opened += () => { _mallWnd.Open = true; Front("商城"); };
            _mallWnd.OnBuy      = (pid, cnt) => L2.State.Mall.MallRequests.Buy(_s, pid, cnt);
            _mallWnd.OnRecent   = () => L2.State.Mall.MallRequests.Recent(_s);
            _bmWnd.OnSave       = (name, tag) => L2.State.Bookmarks.BookmarkRequests.Save(_s, name, 1, tag);
            _bmWnd.OnModify     = (id, name, icon, tag) => L2.State.Bookmarks.BookmarkRequests.Modify(_s, id, name, icon, tag);
            // The bookmark window closes right after the teleport request.
            _bmWnd.OnTeleport   = slot => { L2.State.Bookmarks.BookmarkRequests.Teleport(_s, slot); _bmWnd.Open = false; };
            _bmWnd.OnDelete     = slot => L2.State.Bookmarks.BookmarkRequests.Delete(_s, slot);
            // 快捷宏
            _macroWnd.SkillName = L2text.Names.Skill;
            // Parses the text into commands, using SkillByName to resolve skill names, then adds
            // them to a new Macro. The window gets back whatever MacroRequests.Save returns.
            _macroWnd.OnSave    = (id, name, acr, desc, icon, text) =>
            {
                var m = new L2.State.Macros.Macro { Id = id, Name = name, Acronym = acr, Desc = desc, Icon = icon };
                m.Cmds.AddRange(L2.State.Macros.MacroText.ParseAll(text, SkillByName));
                return L2.State.Macros.MacroRequests.Save(_s, m);
            };
            _macroWnd.OnDelete  = id => L2.State.Macros.MacroRequests.Delete(_s, id);
            _macroWnd.OnRun     = id => RunMacro(id);
            // Stops the local runner; nothing is sent to the server.
            _macroWnd.OnStop    = () => _s.Macros.Runner.Stop();
            // Only macros the session already knows can be pinned, and the pin carries the macro's
            // name.
            _macroWnd.OnPin     = id => { var m = _s.Macros.Find(id); if (m != null) Pend(ShortcutType.Macro, id, 0, m.Name); };
            // The runner calls ExecMacroCmd for each command, so macro steps run through
            // GameScreen.
            _s.Macros.Runner.Exec = ExecMacroCmd;
            _mailWnd.ItemName   = L2text.Names.Item;
            _mailWnd.OnInbox    = () => L2.State.Mail.MailRequests.Inbox(_s);
            _mailWnd.OnOutbox   = () => L2.State.Mail.MailRequests.Outbox(_s);
            _mailWnd.OnAttachable = () => L2.State.Mail.MailRequests.Attachable(_s);
            // Setting Open to null takes the window back to the list view. Reject, cancel and
            // delete below do the same.
            _mailWnd.OnBack     = () => _s.Mail.Open = null;
            _mailWnd.OnRead     = (sent, mailId) =>
            {
                if (sent) L2.State.Mail.MailRequests.ReadSent(_s, mailId);
                else      L2.State.Mail.MailRequests.ReadReceived(_s, mailId);
            };
            // 领完附件再读一次，刷新附件区
            _mailWnd.OnTake     = mailId => { L2.State.Mail.MailRequests.TakeAttachments(_s, mailId);
                                           L2.State.Mail.MailRequests.ReadReceived(_s, mailId); };
            _mailWnd.OnReject   = mailId => { L2.State.Mail.MailRequests.Reject(_s, mailId); _s.Mail.Open = null; };
            _mailWnd.OnCancel   = mailId => { L2.State.Mail.MailRequests.CancelSent(_s, mailId); _s.Mail.Open = null; };
            _mailWnd.OnDelete   = (sent, mailId) =>
            {
                // The delete requests take arrays, so a single id is wrapped in a one-element
                // array.
                if (sent) L2.State.Mail.MailRequests.DeleteSent(_s, new[] { mailId });
                else      L2.State.Mail.MailRequests.DeleteReceived(_s, new[] { mailId });
                _s.Mail.Open = null;
            };
            _mailWnd.OnSend     = (to, subj, text, items, cod, adena) =>
                L2.State.Mail.MailRequests.Send(_s, to, subj, text, items, cod, adena);
            _s.RecipeShop.ManageOpened += () =>
            {
                // Manage true means our own workshop setup; the ShopOpened handler below sets it
                // false for someone else's shop.
                _rsWnd.Manage = true;
                if (_s.World.Me is { } me && !string.IsNullOrEmpty(me.StoreMsg)) _rsWnd.Msg = me.StoreMsg;
                _rsWnd.Open = true; Front("工坊");
            };
            _s.RecipeShop.ShopOpened   += () =>
            {
                _rsWnd.Manage = false;
                // The maker's name comes from the known objects, and is empty if that object is
                // not loaded.
                _rsWnd.MakerName = _s.World.All.TryGetValue(_s.RecipeShop.MakerId, out var mk) ? mk.Name : "";
                _rsWnd.Open = true; Front("工坊");
            };
            _rsWnd.ItemName = L2text.Names.Item;
            // Same unequipped total, for material checks in the workshop.
            _rsWnd.Have     = id =>
            {
                long n = 0;
                foreach (var it in _s.Inventory.Items.Values)
                    if (it.ItemId == id && !it.Equipped) n += it.Count;
                return n;
            };
            _rsWnd.OnStart  = (msg, list) =>
            {
                L2.State.Recipe.RecipeShopRequests.Start(_s, msg, list);
                // Stores a non-empty message as our store message, so the manage view can prefill
                // it next time.
                if (_s.World.Me is { } me && !string.IsNullOrEmpty(msg)) me.StoreMsg = msg;
            };
            _rsWnd.OnQuit   = () => L2.State.Recipe.RecipeShopRequests.Quit(_s);
            // MakerId is read at click time, so it targets the shop that is open now.
            _rsWnd.OnLook   = rid => L2.State.Recipe.RecipeShopRequests.Look(_s, _s.RecipeShop.MakerId, rid);
            _rsWnd.OnMake   = (rid, cost) => L2.State.Recipe.RecipeShopRequests.Make(_s, _s.RecipeShop.MakerId, rid, cost);
            _rsWnd.OnBack   = () => L2.State.Recipe.RecipeShopRequests.Back(_s);
            _s.Mail.Arrived     += () => AddChat("（邮件）有新的信到了——系统选单「邮件箱」");
            // After a successful send the draft is cleared and the outbox is requested again, so
            // the new mail appears in it.
            _s.Mail.Sent        += () => { AddChat("（邮件）信寄出去了"); _mailWnd.ClearDraft();
                                           L2.State.Mail.MailRequests.Outbox(_s); };
            // Connects only after every handler above is attached, so no early packet is handled
            // by a missing handler. The status is set first: the character list can arrive through
            // Lobby.ListChanged (which clears it and moves the screen to the character step)
            // before the connect's continuation runs.
            _status = "等角色列表 …";
            // An exception from the selection or from this connect ends in the catch clauses,
            // which go back to the login step. A LoginException shows its own message; any other
            // error shows the message after NoIp.
            await _game.ConnectAsync(ticket, System.Threading.CancellationToken.None);
        }
        catch (LoginException lex) { _step = Step.Login; _status = "进服被拒：" + lex.Message; }
        catch (System.Exception ex) { _step = Step.Login; _status = "进服失败：" + NoIp(ex.Message); }
    }
}
