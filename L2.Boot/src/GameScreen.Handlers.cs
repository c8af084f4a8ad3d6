/*
 * Callbacks for the game screen's IMGUI windows and hotbar. Each one turns a click, drag or hold
 * into a request through the session _s, raises a window with Front, or writes a local line with
 * AddChat. Query methods feed the windows derived data read from _s and the view directory _dir,
 * such as tooltips, cooldowns, item counts, buff rows and positions. The handlers share a little
 * state: _invSelObj holds the selected inventory object, _bar supplies lock, force and mall-icon
 * settings, and _enWnd is the skill enchant window. Several queries return 0, null, an empty
 * string or a default when there is no session or no own character.
 */
using System.Collections.Generic;
using UnityEngine;
using L2.Actor.Presence;
using L2.Data.L2text;
using L2.State;
using L2.State.Chat;
using L2.State.Clan;
using L2.State.Items;
using L2.State.Manor;
using L2.State.Npc;
using L2.State.Olympiad;
using L2.State.Party;
using L2.State.Pets;
using L2.State.Quests;
using L2.State.Shortcuts;
using L2.State.Siege;
using L2.State.Skills;
using L2.State.Target;
using L2.State.Trade;
using L2.UI.Common;
using L2.UI.Windows;
using L2.World.Render;

namespace L2.Boot
{
    /// <summary>
    /// 游戏主界面(IMGUI)。
    /// </summary>
    public sealed partial class GameScreen : MonoBehaviour
    {
        /// <summary>
        /// Handles a finished drag. A bag item leads to a drop prompt, a hotbar slot is deleted,
        /// and any other kind is ignored.
        /// </summary>
        void OnItemDrop(L2Gui.DragItem d)
        {
            if (d == null) return;
            // 拖的是物品:落在世界里 = 丢弃。
            if (d.Kind == L2Gui.DragItem.FromBag)
            {
                // 松手时落在任何 UI 窗口里 = 取消,不丢。
                var mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                foreach (var r in _uiRects) if (r.Contains(mp)) return;
                // An id that is no longer in the inventory ends the drop silently.
                if (_s.Inventory.Items.TryGetValue(d.Id, out var it))
                {
                    if (it.Equipped)
                    {
                        // 身上穿着的东西不能丢,要先脱。
                        AddChat("身上穿着的东西不能丢，要先脱下来");
                        return;
                    }
                    // No drop request is sent here; the item and a starting count of 1 go to
                    // _itemOps.AskFor.
                    _itemOps.AskFor(it, 1);
                }
                return;
            }
            // 拖的是热键条格子:拖出去 = 删除。
            if (d.Kind != L2Gui.DragItem.FromBar || _bar.Locked) return;
            // The server is asked to delete the slot and the local slot is removed right away, so
            // the bar shows it empty at once.
            ShortcutRequests.Delete(_s, d.FromSlot); _s.Shortcuts.Slots.Remove(d.FromSlot);
        }

        /// <summary>
        /// Builds hotbar tooltip lines. Null means no tooltip, which is returned for an item no
        /// longer in the inventory, an unknown action, or an unhandled shortcut type.
        /// </summary>
        string[] TipFor(Shortcut sc)
        {
            switch (sc.Type)
            {
                case ShortcutType.Skill:
                    // An empty name falls back to a label built from the id, so id 56 shows as "技能
                    // 56".
                    string nm = Names.Skill(sc.Id); if (nm == "") nm = "技能 " + sc.Id;
                    // The learned level from _s.Skills wins over the level stored in the shortcut,
                    // so a skill leveled after it was placed shows its current level.
                    var e = _s.Skills.Find(sc.Id);
                    int mg = Names.SkillMagic(sc.Id);
                    // The second row comes from Names.SkillMagic: 1 is magic, 3 is song/dance, 0
                    // is physical, and any other value is "other".
                    var rows = new System.Collections.Generic.List<string>
                        { $"{nm}  Lv {(e != null ? e.Level : sc.Level)}", mg == 1 ? "魔法" : mg == 3 ? "歌舞" : mg == 0 ? "物理" : "其他" };
                    var desc = Names.SkillTipLines(sc.Id, e != null ? e.Level : sc.Level);
                    // Description lines are optional, and null adds nothing.
                    if (desc != null) rows.AddRange(desc);
                    return rows.ToArray();
                case ShortcutType.Item:
                    if (!_s.Inventory.Items.TryGetValue(sc.Id, out var it)) return null;
                    return new[] { ItemLabel(it) };
                case ShortcutType.Action:
                    var aa = Names.Action(sc.Id);
                    return aa == null ? null : new[] { aa.Name };
            }
            return null;
        }

        /// <summary>
        /// A slot shows as active in two cases: an item whose item id is in the auto-shot set, or
        /// the skill equal to _repSkill. A _repSkill of 0 never matches.
        /// </summary>
        bool AutoOn(Shortcut sc)
        {
            return (sc.Type == ShortcutType.Item && _s.Inventory.Items.TryGetValue(sc.Id, out var it) && _s.Inventory.AutoShots.Contains(it.ItemId))
                || (sc.Type == ShortcutType.Skill && _repSkill != 0 && sc.Id == _repSkill);
        }

        /// <summary>商城图标:有卷轴就用卷轴,没有就点商城管理员的 bypass。</summary>
        void OnMallIcon()
        {
            // _bar.MallIconItem is an item id, not an object id, so the inventory is searched by
            // id and the found object's ObjectId is used.
            var scroll = _s.Inventory.FindByItemId(_bar.MallIconItem);
            if (scroll != null) ItemRequests.Use(_s, scroll.ObjectId);
            else NpcRequests.Click(_s, "bypass -h shadowmall home");
        }

        void DoChatS(string text, int ch, string to)
        {
            // Channel 2 with a recipient goes out as a tell. Channel 2 without one falls back to
            // an ordinary say on channel 2.
            if (ch == 2 && to != null) ChatRequests.Tell(_s, text, to);
            else ChatRequests.Say(_s, text, ch);
        }

        void Cmd(string cmd)
        {
            // 单个"/"开头的是用户命令,查表发命令码;查不到的交给宏文本处理。其余的照常发送。
            if (cmd.StartsWith("/") && !cmd.StartsWith("//"))
            {
                var sp = cmd.IndexOf(' ');
                // The command word is the text up to the first space, lower-cased, so "/Sit now"
                // looks up "/sit".
                var key = (sp < 0 ? cmd : cmd.Substring(0, sp)).ToLowerInvariant();
                // Only the command code is sent; any text after the space is not passed along with
                // it.
                if (ChatRequests.UserCommands.TryGetValue(key, out var code))
                    ChatRequests.UserCmd(_s, code);
                else MacroTextLine(cmd);
                return;
            }
            ChatRequests.Send(_s, cmd);
        }

        float CdLeft(int id) { return (float)_s.Skills.CooldownLeft(id); }
        /// <summary>
        /// A skill with no recorded total gives 0 rather than failing the lookup.
        /// </summary>
        float CdTotal(int id) { return _s.Skills.CooldownTotal.TryGetValue(id, out var v) ? v : 0; }

        void UseSkillFromIcon(SkillEntry k)
        {
            // RecipeSkill is asked first, and when it returns true the skill is not sent as a
            // normal use.
            if (RecipeSkill(k.Id)) return;
            // The bar's current force toggle is passed along; the last argument is always false
            // from this path.
            SkillRequests.Use(_s, k.Id, _bar.ForceOn, false);
        }

        /// <summary>长按技能 = 挂上指针;强化窗开着且是别的技能 = 切过去看它的强化。</summary>
        void OnHoldSkill(SkillEntry k)
        {
            Pend(ShortcutType.Skill, k.Id, k.Level, Names.Skill(k.Id));
            // Reset and a new info request happen only when the window is open and showing a
            // different skill, so holding the skill already shown sends nothing.
            if (_enWnd.Open && k.Id != _s.Skills.Enchant.SkillId) { _enWnd.Reset(); SkillEnchantRequests.Info(_s, k.Id, k.Level); }
        }

        /// <summary>打开技能强化窗;给了技能就请求它的强化信息,否则清空。</summary>
        void OpenEnchantFor(SkillEntry k)
        {
            // Reset runs before the info request, so the window starts empty for the new skill.
            // Passing null clears the enchant state instead of requesting.
            _enWnd.Open = true; Front("技能强化"); _enWnd.Reset();
            if (k != null) SkillEnchantRequests.Info(_s, k.Id, k.Level);
            else _s.Skills.Enchant.Clear();
        }

        long CountItem(int id)
        {
            // Adds Count over every stack with this item id, so split stacks sum: stacks of 300
            // and 200 give 500.
            long c = 0; foreach (var it in _s.Inventory.Items.Values) if (it.ItemId == id) c += it.Count; return c;
        }

        long Sp() { return _s.World.My.Sp; }
        long Adena() { return _s.Inventory.Adena; }
        /// <summary>
        /// 0 when no own character exists yet.
        /// </summary>
        int Lv() { return _s.World.Me != null ? _s.World.Me.Level : 0; }

        void EnchantInfo(int type, int id, int lv)
        {
            SkillEnchantRequests.Detail(_s, type, id, lv);
        }

        /// <summary>按强化种类发对应的请求:1 = 安全强化,3 = 换路线,其余 = 普通强化。</summary>
        void EnchantGo(int type, int id, int lv)
        {
            if (type == 1) SkillEnchantRequests.EnchantSafe(_s, id, lv);
            else if (type == 3) SkillEnchantRequests.RouteChange(_s, id, lv);
            else SkillEnchantRequests.Enchant(_s, id, lv);
        }

        void DoAction(Names.ActionInfo a)
        {
            ActionRequests.Use(_s, a.Id, false, false);
        }
        /// <summary>
        /// A held action is pinned by its Action value and name, while DoAction sends a.Id.
        /// </summary>
        void HoldAction(Names.ActionInfo a) { Pend(ShortcutType.Action, a.Action, 0, a.Name); }

        void PickInv(InventoryItem it)
        {
            // Picking an item records it in _invSelObj and pins it for placing on the bar, keyed
            // by object id rather than item id.
            _invSelObj = it.ObjectId;
            Pend(ShortcutType.Item, it.ObjectId, 0, Names.Item(it.ItemId));
        }

        /// <summary>
        /// Crystallizing requires skill 248. Without a session this returns false.
        /// </summary>
        bool CanCrystallize() { return _s != null && _s.Skills.Find(ItemOpsRequests.CrystallizeSkill) != null; }

        /// <summary>破坏/丢弃/结晶化(cmd 0/1/2)。</summary>
        void DoItemOp(int k, int obj, long c)
        {
            if (k == 0) { L2.State.Items.ItemOpsRequests.Destroy(_s, obj, c); }
            else if (k == 1) { L2.State.Items.ItemOpsRequests.Drop(_s, obj, c); }
            else L2.State.Items.ItemOpsRequests.Crystallize(_s, obj, c);
            // The selection is cleared after every operation kind.
            _invSelObj = 0;
        }

        /// <summary>
        /// Builds status-effect rows from the etc-status values. Each row takes the larger of the
        /// status level and the level of a learned skill with the same id, and rows at level 0 are
        /// skipped. For example, status 2 with skill level 3 gives level 3, and status 0 with no
        /// skill gives no row.
        /// </summary>
        List<(int id, int lv)> BuffRows()
        {
            var rows = new List<(int id, int lv)>();
            var et = _s.Etc;
            // 负重/武器惩罚/防具惩罚/死亡惩罚,等级取状态等级和技能等级中较大的。
            void Row(int id, int etcLv)
            {
                int lv = etcLv;
                var e = _s.Skills.Find(id);
                if (e != null && e.Level > lv) lv = e.Level;
                if (lv > 0) rows.Add((id, lv));
            }
            Row(4270, et.Weight);
            Row(6209, et.WeaponPenalty);
            Row(6213, et.ArmorPenalty);
            Row(5076, et.DeathPenalty);
            return rows;
        }

        /// <summary>
        /// Extra text beside a menu entry: the current display tier name for Option, an on/off word
        /// for Debug, and null for any other key.
        /// </summary>
        string MenuExtra(string k) => k switch { "Option" => DisplayTiers.Current.Name, "Debug" => _showDebug ? "开" : "关", _ => null };

        void SelectNpc(int id) { TargetRequests.Select(_s, id, false); }

        void TogglePetWnd() { _petWnd.Open = !_petWnd.Open; Front("召唤"); }

        void PetInvUse(int obj) { PetInventoryRequests.Use(_s, obj); }
        void PetInvTake(int obj, long n) { PetInventoryRequests.Take(_s, obj, n); }
        void PetInvGive(int obj, long n) { PetInventoryRequests.Give(_s, obj, n); }
        void PetInvDraw(UnityEngine.Rect area) { _petInv.Draw(area, _s.PetInv, _s.Inventory); }
        /// <summary>骑乘/下乘:只在自己骑上/下来时说一句。</summary>
        void Ride(int obj, bool on, int npc)
        {
            // An npc id whose name is empty falls back to a generic mount word.
            if (_s.World.Me != null && obj == _s.World.Me.ObjectId)
                AddChat(on ? "骑上了 " + (Names.Npc(npc) != "" ? Names.Npc(npc) : "坐骑") : "从坐骑上下来了");
        }
        void ReservedUse(int id) { SkillRequests.Use(_s, id, false, false); }
        /// <summary>
        /// 0 stands for no own character.
        /// </summary>
        int MyObjId() { return _s.World.Me != null ? _s.World.Me.ObjectId : 0; }
        void OlyMatches() { OlympiadRequests.MatchList(_s); }
        void OlyLeave() { OlympiadRequests.EndObserve(_s); }
        void OlyWatch(int st) { OlympiadRequests.Watch(_s, st); }

        /// <summary>
        /// Calls Front once for each Olympiad window whose open flag is set, in the listed order.
        /// </summary>
        void OlyGuard()
        {
            if (_s.Olympiad.HeroOpen) Front("英雄名单");
            if (_s.Olympiad.ListOpen) Front("奥林匹亚比赛");
            if (_s.Olympiad.ResultOpen) Front("奥林匹亚结果");
        }

        void SiegeJoin(int c, bool atk, bool join) { SiegeRequests.Join(_s, c, atk, join); }
        void SiegeApprove(int c, int clan, bool ok) { SiegeRequests.Approve(_s, c, clan, ok); }
        void SiegeSetTime(int c, int t) { SiegeRequests.SetTime(_s, c, t); }
        void SiegeFortMap(int f) { SiegeRequests.FortMap(_s, f); }

        void DominionJoin(int t, bool clan, bool join) { SiegeRequests.JoinDominion(_s, t, clan, join); }

        /// <summary>
        /// Same pattern as OlyGuard, for the four siege windows.
        /// </summary>
        void SiegeGuard()
        {
            if (_s.Siege.InfoOpen) Front("攻城资讯");
            if (_s.Siege.CastlesOpen) Front("城堡一览");
            if (_s.Siege.FortsOpen) Front("要塞一览");
            if (_s.Siege.DominionOpen) Front("领地战");
        }

        /// <summary>货运:提取/发送。</summary>
        void FreightPickUp(int to) { FreightRequests.Pick(_s, to); }
        void FreightSend(int to, int[] objs, long[] cnts)
        {
            var l = new System.Collections.Generic.List<(int, long)>();
            // Pairs the parallel arrays by index, so objs {7,9} and cnts {1,5} give (7,1) and
            // (9,5).
            for (int i = 0; i < objs.Length; i++) l.Add((objs[i], cnts[i]));
            FreightRequests.Send(_s, to, l);
        }
        void PreviewTry(System.Collections.Generic.List<int> ids) { PreviewRequests.Try(_s, ids); }
        void PreviewClose() { PreviewRequests.Close(_s); }

        void AuctionBid(long b) { AuctionRequests.Bid(_s, b); }
        void AuctionRefresh() { AuctionRequests.Refresh(_s); }
        void AuctionClose() { AuctionRequests.Close(_s); }

        /// <summary>
        /// Buys one seed type by wrapping it in a one-element array.
        /// </summary>
        void ManorBuy(int seed, long n) { ManorRequests.BuySeeds(_s, new[] { (seed, n) }); }

        void ManorSell(System.Collections.Generic.List<L2.State.Manor.SellCrop> list, System.Collections.Generic.List<long> counts)
        { ManorRequests.SellCrops(_s, list, counts); }
        void ManorClose() { ManorRequests.Close(_s); }

        void FreightOpened() { Front("货运"); }
        void PreviewOpened() { Front("试穿"); }
        void AuctionOpened() { Front("物品拍卖"); }

        void ManorOpened()
        {
            Front("庄园");
        }

        string ManorText(int id) { return _s.Manor.ManorName(id); }

        void ManorSet(long[] a, long[] p, int[] rw) { ManorSettingRequests.Send(_s, a, p, rw); }
        void ManorSetClose() { ManorSettingRequests.Close(_s); }
        void ManorSetOpened() { Front("庄园设定"); }

        /// <summary>别人的位置。没有对应的显示对象返回 null。</summary>
        System.Nullable<UnityEngine.Vector3> ActorPos(int id)
        {
            // A view entry that exists but is null counts as missing.
            if (_dir != null && _dir.Views.TryGetValue(id, out var a) && a != null) return a.ViewPos;
            return null;
        }

        /// <summary>自己的位置。没有对应的显示对象返回 null。</summary>
        System.Nullable<UnityEngine.Vector3> MePos()
        {
            if (_s.World.Me != null && _dir != null && _dir.Views.TryGetValue(_s.World.Me.ObjectId, out var a) && a != null) return a.ViewPos;
            return null;
        }

        /// <summary>
        /// Dice rolls go only to the event HUD; no request is sent.
        /// </summary>
        void RollDice(int o, int item, int n) { _evHud.OnDice(o, item, n); }

        /// <summary>技能学习窗(详细 / 学习 / 关闭)。</summary>
        void AcqInfo(int id, int lv) { AcquireSkillRequests.Info(_s, id, lv); }
        void AcqLearn(int id, int lv) { AcquireSkillRequests.Learn(_s, id, lv); }
        void AcqClose() { AcquireSkillRequests.Close(_s); }
        void AcqOpened() { Front("技能学习"); }

        void AnswerParty(bool yes) { PartyRequests.Answer(_s, yes); }
        void OpenPetWnd() { _petWnd.Open = true; Front("召唤"); }

        void RunAction(Names.ActionInfo a) { DoAction(a.Action); }
        void AbortQuest(int id) { QuestRequests.Abort(_s, id); }

        void LeaveClan() { ClanRequests.Leave(_s); }

        /// <summary>"加入邀请":邀请当前选中的人。</summary>
        void InviteClan()
        {
            // Having no target, or targeting yourself, prints a hint instead of sending an invite.
            if (_s.Target.MyTargetId == 0 || (_s.World.Me != null && _s.Target.MyTargetId == _s.World.Me.ObjectId))
            { AddChat("（先选中要邀请的人，再按「加入邀请」）"); return; }
            ClanRequests.Invite(_s, _s.Target.MyTargetId);
        }

        void ClanGo(string what)
        {
            // Only a label starting with the bulletin-board word opens the clan board through a
            // bypass; any other label is just echoed to chat.
            if (what.StartsWith("布告栏")) NpcRequests.Click(_s, "bypass _bbsclan");
            else AddChat("（血盟：" + what + "）");
        }

        /// <summary>
        /// Returns an empty string, not null, when there is no session or no character.
        /// </summary>
        string MyName() { return _s?.World.Me?.Name ?? ""; }

        void ClanCmd(string what, string arg)
        {
            // Unknown command words match no case and do nothing.
            switch (what)
            {
                case "情报": ClanRequests.MemberInfo(_s, arg); break;
                case "权限": ClanRequests.PowerInfo(_s, arg); break;
                case "战争": ClanRequests.WarList(_s); break;
                case "阶级": ClanRequests.GradeList(_s); break;
                case "宣战": ClanRequests.StartWar(_s, arg); break;
                case "撤销": ClanRequests.StopWar(_s, arg); break;
                case "驱逐": ClanRequests.Oust(_s, arg); break;
                case "组队": ClanRequests.PartyInvite(_s, arg); break;
                case "惩罚": ClanRequests.Penalty(_s); break;
                case "删徽章": ClanRequests.DeleteCrest(_s); break;
                // arg must be a number here; int.Parse throws FormatException otherwise.
                case "看阶级": ClanRequests.RankPower(_s, int.Parse(arg)); break;
                // 参数 名字<换行>头衔
                case "称号":
                {
                    // A missing second line sends an empty title. Member info for the same name is
                    // requested again after the change.
                    var p = arg.Split('\n'); ClanRequests.SetTitle(_s, p[0], p.Length > 1 ? p[1] : "");
                    ClanRequests.MemberInfo(_s, p[0]);
                    break;
                }
                // 参数 名字<换行>阶级序号
                case "阶级变更":
                {
                    // The grade line is required; without it p[1] is out of range.
                    var p = arg.Split('\n'); ClanRequests.SetGrade(_s, p[0], int.Parse(p[1]));
                    ClanRequests.MemberInfo(_s, p[0]);
                    break;
                }
                // 参数 阶级号<换行>权限位值
                case "改权限":
                {
                    // Both lines are parsed as ints. The chat note is added right after sending,
                    // without waiting for a reply.
                    var p = arg.Split('\n'); int j = int.Parse(p[0]);
                    ClanRequests.SetRankPower(_s, j, int.Parse(p[1]));
                    AddChat("（血盟：" + p[0] + " 阶权限已送出，只有盟主改得了）");
                    break;
                }
            }
        }

        void AnswerClan(bool yes) { ClanRequests.Answer(_s, yes); }

        /// <summary>地图窗上自己的位置。</summary>
        L2.UI.Windows.MapWnd.Pt? MyMapPos()
        {
            var me = _s?.World.Me;
            // The cast gives both branches of the conditional the same nullable type.
            return me != null ? new L2.UI.Windows.MapWnd.Pt(me.X, me.Y, me.Heading, me.Name) : (L2.UI.Windows.MapWnd.Pt?)null;
        }

        /// <summary>游戏内分钟;没有会话时按 720 算。</summary>
        int MapGameMinute() { return _s == null ? 720 : _s.Map.GameMinute; }
        /// <summary>
        /// 0 without a session.
        /// </summary>
        int My7SS() { return _s == null ? 0 : _s.Map.SevenSigns; }

        /// <summary>
        /// Text starting with "没有" gets only the closing bracket; any other text gets the "next
        /// batch" suffix.
        /// </summary>
        void MapNotice(string what) { AddChat("（地图：" + what + (what.StartsWith("没有") ? "）" : " 下一批做）")); }
    }
}
