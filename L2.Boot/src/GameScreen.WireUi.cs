/*
 * Connects the game screen's windows, shortcut bar and HUD to the client state object _s and to
 * the request helpers, then carries out what the player picks. WireUi assigns each window's name,
 * icon and count lookups and its click callbacks, and subscribes to the state's window-opening
 * events. Shortcut bar clicks, action buttons and macro lines all end in DoAction, UseShortcut or
 * MacroTextLine, which check the current target and send the matching request. UseShortcut starts
 * skill repetition, and RepeatTick must then be called every frame to resend the skill after each
 * confirmed cast until the repetition is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using L2.Data;
using L2.Data.L2text;
using L2.Net;
using L2.State;
using L2.State.Objects;
using L2.State.Target;
using L2.State.Trade;
using L2.UI.Common;
using L2.UI.Hud;
using L2.State.Chat;
using L2.UI.Windows;
using L2.State.Npc;
using L2.State.Party;
using L2.World;
using L2.State.PartyMatch;
using L2.State.Items;
using L2.State.Macros;
using L2.State.Quests;
using L2.State.Skills;
using L2.State.Shortcuts;
using L2.State.Social;
using L2.State.Mail;
using L2.State.Friends;
using L2.State.Manor;
using L2.State.Bookmarks;
using L2.State.Combat;
using UnityEngine;

namespace L2.Boot
{
    public sealed partial class GameScreen : MonoBehaviour
    {
        void WireUi()
        {
            // Slot drawing is turned off on the HUD here because the shortcut bar wired below
            // draws the slots.
            _hud.ShowSlots=false;
            _bar.Icon=ShortcutIcon;
            // The caption is drawn on top of the icon. Only macros get text: the macro's own short
            // text, or the macro prefix plus its id when that lookup returns null.
            _bar.Caption=sc=>sc.Type switch
            {
                ShortcutType.Item =>"",  // 药水数量由右下角的 .Num 标签显示，这里不重复叠
                ShortcutType.Macro=>ShortcutMacroText(sc)??("宏"+sc.Id),  // 宏的缩写
                ShortcutType.Action=>"",
                ShortcutType.Skill =>"",
                ShortcutType.Recipe=>"",
                _=>"",
            };
            // The count, cooldown and tooltip lookups are called by the bar when it draws each
            // slot.
            _bar.Count=ShortcutItemCount;
            _bar.CooldownLeft=ShortcutCooldownLeft;
            _bar.CooldownTotal=ShortcutCooldownTotal;
            _bar.OnUse=UseShortcut;
            _bar.OnNote=AddChat;
            _bar.ForceOn=false;  // 强制攻击默认关
            _bar.OnForceAttack=ToggleForceAttack;  // 状态键：切换强制攻击（DoAction(2) 读 ForceOn）
            // RegisterPending places whatever Pend last recorded when the player taps an empty
            // slot.
            _bar.OnPlace=RegisterPending;
            _bar.OnDrop=DropOnShortcut;
            // 从快捷栏往外拖：清掉对应的格子
            L2Gui.OnDiscard=OnItemDrop;
            _bar.TipText=TipFor;
            _bar.IsAuto=AutoOn;
            _bar.OnMall=OnMallIcon;
            _chatWnd.OnSend=DoChatS;
            _chatWnd.OnCommand=Cmd;
            _skWnd.Name=Names.Skill;
            _skWnd.Icon=Names.SkillIcon;
            _skWnd.Magic=Names.SkillMagic;
            _skWnd.Oper=Names.SkillOper;
            _skWnd.CooldownLeft=CdLeft;
            _skWnd.CooldownTotal=CdTotal;
            _skWnd.TipInfo=Names.SkillTipLines;
            _skWnd.OnUse=UseSkillFromIcon;
            _skWnd.OnPick=OnHoldSkill;
            _skWnd.OnEnchant=OpenEnchantFor;
            _enWnd.Name=Names.Skill;
            _enWnd.Icon=Names.SkillIcon;
            _enWnd.ItemName=Names.Item;
            _enWnd.ItemIcon=id=>UiTex.ItemIcon(id);
            _enWnd.Have=CountItem;
            _enWnd.Sp=Sp;
            _enWnd.Adena=()=>_s.Inventory.Adena;
            _enWnd.MyLevel=Lv;
            _enWnd.OnDetail=EnchantInfo;
            _enWnd.OnEnchant=EnchantGo;
            _actWnd.OnUse=RunAction;
            _actWnd.OnPick=HoldAction;
            _invWnd.OnSelect=PickInv;
            _itemOps.ItemName=Names.Item;
            _itemOps.CanCrystallize=CanCrystallize;
            _itemOps.OnDo=DoItemOp;
            _etcIcons.SkillIcon=Names.SkillIcon;
            _partyWnd.Penalties=BuffRows;
            _sysWnd.Extra=MenuExtra;
            _sysWnd.OnPick=SystemPick;
            _partyWnd.OnSelect=id=>{ if(id>0) SelectNpc(id); };  // 负数是自己的召唤兽（拖曳用），不选
            _partyWnd.OnPetClick=TogglePetWnd;  // 点宠物头像开窗
            _partyWnd.SkillName=Names.Skill;
            _partyWnd.SkillIcon=Names.SkillIcon;
            _petWnd.OnAction=DoAction;
            _petInv.ItemName=Names.Item;
            _petInv.OnUse=PetInvUse;
            _petInv.OnTake=PetInvTake;
            _petInv.OnGive=PetInvGive;
            _petWnd.DrawInventory=PetInvDraw;
            // The `+=` lines add handlers to events on _s, so these handlers stay attached to this
            // state object.
            _s.RideFish.RideChanged+=Ride;
            _fishWnd.OnSkill=ReservedUse;
            _olyWnd.ClassName=Names.Class;
            _olyWnd.SkillIcon=Names.SkillIcon;
            _olyWnd.MyId=MyObjId;
            _olyWnd.OnMatchList=OlyMatches;
            _olyWnd.OnEndObserve=OlyLeave;
            _olyWnd.OnWatch=OlyWatch;
            _s.Olympiad.Opened+=OlyGuard;
            _siegeWnd.OnJoin=SiegeJoin;
            _siegeWnd.OnApprove=SiegeApprove;
            _siegeWnd.OnSetTime=SiegeSetTime;
            _siegeWnd.OnFortMap=SiegeFortMap;
            _siegeWnd.OnJoinDominion=DominionJoin;
            _s.Siege.Opened+=SiegeGuard;
            _s.ItemName=Names.Item;
            // One chained assignment gives all four trade-style windows the same item name lookup.
            _freightWnd.ItemName=_previewWnd.ItemName=_auctionWnd.ItemName=_manorWnd.ItemName=Names.Item;
            _freightWnd.OnPick=FreightPickUp;
            _freightWnd.OnSend=FreightSend;
            _previewWnd.OnTry=PreviewTry;
            _previewWnd.OnClose=PreviewClose;
            _auctionWnd.OnBid=AuctionBid;
            _auctionWnd.OnRefresh=AuctionRefresh;
            _auctionWnd.OnClose=AuctionClose;
            _manorWnd.OnBuySeeds=ManorBuy;
            _manorWnd.OnSellCrops=ManorSell;
            _manorWnd.OnClose=ManorClose;
            _s.Freight.Opened+=FreightOpened;
            _s.Preview.Opened+=PreviewOpened;
            _s.Auction.Opened+=AuctionOpened;
            _s.Manor.Opened+=ManorOpened;
            _manorSetWnd.ItemName=Names.Item;
            _manorSetWnd.ManorName=ManorText;
            _manorSetWnd.OnSend=ManorSet;
            _manorSetWnd.OnClose=ManorSetClose;
            _s.ManorSetting.Opened+=ManorSetOpened;
            // The event HUD converts server world coordinates to Unity positions and asks this
            // screen where actors and the player are.
            _evHud.ToWorld=L2.World.Coords.WorldCoords.ToUnity;
            _evHud.PosOf=ActorPos;
            _evHud.MyPos=MePos;
            _s.Events.Dice+=RollDice;
            _learnWnd.SkillName=Names.Skill;
            _learnWnd.SkillIcon=Names.SkillIcon;
            _learnWnd.ItemName=Names.Item;
            _learnWnd.OnInfo=AcqInfo;
            _learnWnd.OnLearn=AcqLearn;
            _learnWnd.OnClose=AcqClose;
            _s.Learn.Opened+=AcqOpened;
            _invite.OnAnswer=AnswerParty;
            _s.Pet.ShowWindow+=OpenPetWnd;
            _actWnd.OnUse=RunAction;
            _questWnd.Name=Names.Quest;
            _questWnd.Tab=Names.QuestTab;
            _questWnd.OnAbort=AbortQuest;
            _clanWnd.ClassName=Names.Class;
            _clanWnd.OnLeave=LeaveClan;
            _clanWnd.OnInvite=InviteClan;
            _clanWnd.OnOther=ClanGo;
            _clanWnd.MyName=MyName;
            _clanWnd.OnCmd=ClanCmd;
            _clanWnd.OnAnswer=AnswerClan;
            _mapWnd.Me=MyMapPos;
            _mapWnd.Npcs=MapNpcs;
            _mapWnd.Party=MapParty;
            _mapWnd.GameMinute=MapGameMinute;
            _mapWnd.SevenSigns=My7SS;
            _mapWnd.GuideRows=GuideRows;
            _mapWnd.OnOther=MapNotice;
        }

        /// <summary>
        /// Builds the text rows for one tab of the map guide. Tab 0 lists active quests, tab 1
        /// lists cursed weapons, and any other tab value lists dominions. If _s is null, no rows
        /// are returned.
        /// </summary>
        IEnumerable<string> GuideRows(int tab)
        {
            if(_s==null) yield break;
            if(tab==0)
            {
                foreach(var q in _s.Quests.Active)
                {
                    var n=Names.Quest(q.Id);
                    // An empty quest name falls back to the quest prefix plus the id. The
                    // condition number is shown as the quest's progress.
                    yield return (n!=""?n:("任务 "+q.Id))+"　（进度 "+q.Cond+"）";
                }
                yield break;
            }
            if(tab==1)
            {
                // An empty list gives one explanatory row, so the guide panel is never blank.
                if(_s.WorldInfo.Cursed.Count==0) { yield return "目前没有被诅咒的武器出现"; yield break; }
                foreach(var w in _s.WorldInfo.Cursed)
                {
                    var n=Names.Item(w.Id);
                    if(n=="") n="被诅咒的武器 "+w.Id;
                    // A position of 0,0 means the weapon has not appeared. In every other case the
                    // row says whether it is held or on the ground, followed by its X and Y.
                    yield return n+"　"+(w.X==0 && w.Y==0?"（未出现）":(w.Held?"有人持有":"掉在地上")+string.Format("　{0}, {1}",w.X,w.Y));
                }
                yield break;
            }
            // The placeholder row is only added when the list is empty. After it, the loop below
            // yields nothing.
            if(_s.WorldInfo.Dominions.Count==0) yield return "（领地资料还没传来）";
            foreach(var dmg in _s.WorldInfo.Dominions)
                // name 是配置键（gludio_dominion）不是显示名
                yield return DominionName(dmg.Name)+"　"+(dmg.Owner!=""?dmg.Owner:"无主")+"　守护物 "+dmg.Wards+" 个";
        }

        // 领地配置键 → 城名
        static string DominionName(string key) =>(key??"").Replace("_dominion","") switch
        {
            "gludio"=>"古鲁丁领地",
            "dion"=>"狄恩领地",
            "giran"=>"奇岩领地",
            "oren"=>"欧瑞领地",
            "aden"=>"亚丁领地",
            "innadril"=>"因纳得立领地",
            "goddard"=>"高达特领地",
            "rune"=>"路温领地",
            "schuttgart"=>"修加特领地",
            _=>key,
        };

        /// <summary>
        /// Runs one action id from the action window, the pet window, a shortcut or a macro. Ids
        /// that need a target check `tgt` first and post a chat hint when it is missing or has the
        /// wrong kind. Ids not listed go straight to the server as a generic action.
        /// </summary>
        void DoAction(int id)
        {
            int tid=_s.Target.MyTargetId;
            // `tgt` stays null when there is no target or the target is not in the known-object
            // table. The type tests below then fail and the hint is shown.
            _s.World.All.TryGetValue(tid,out var tgt);
            switch(id)
            {
                case 2:
                    if(tid==0) { AddChat("先选一个目标"); return; }
                    // 强制攻击打开时直接攻击，否则只是选中
                    if(_bar.ForceOn && _s.World.Me!=null && tid!=_s.World.Me.ObjectId) CombatRequests.Attack(_s,tid,false);
                    else TargetRequests.Select(_s,tid,false);
                    break;
                case 7: if(tgt is PlayerObject p7 && p7!=_s.World.Me) PartyRequests.Invite(_s,p7.Name,0); else AddChat("先选一个玩家再邀请"); break;
                case 9: if(tgt is PlayerObject p9) PartyRequests.Kick(_s,p9.Name); else AddChat("先选要驱逐的队员"); break;
                case 3: if(tgt is PlayerObject p3 && p3!=_s.World.Me) TradeRequests.Request(_s,p3.ObjectId); else AddChat("先选一个玩家再交易"); break;
                // Assist: selects whatever our current target is itself targeting.
                case 6: if(tgt!=null && tgt.TargetId!=0) TargetRequests.Select(_s,tgt.TargetId,false); break;
                case 8: PartyRequests.Leave(_s); break;
                // Next target: picks the nearest attackable, living NPC by squared 2D distance,
                // skipping the one already targeted. For example, an NPC at dx=3, dy=4 (d=25)
                // beats one at dx=6, dy=0 (d=36).
                case 4:
                {
                    var me=_s.World.Me;
                    if(me==null) break;
                    int best=0; long bestD=long.MaxValue;
                    foreach(var o in _s.World.All.Values)
                    {
                        if(!(o is NpcObject n) || !n.Attackable || n.IsDead || n.ObjectId==tid) continue;
                        long dx=n.X-me.X, dy=n.Y-me.Y, d=dx*dx+dy*dy;
                        if(d<bestD){ bestD=d; best=n.ObjectId; }
                    }
                    if(best!=0) TargetRequests.Select(_s,best,false);
                    break;
                }
                case 5:
                {
                    var me=_s.World.Me;
                    if(me==null) break;
                    // The pickup search starts from a squared limit of 160000, so only ground
                    // items closer than 400 units count. An item at dx=300, dy=200 gives 130000
                    // and qualifies. One at dx=400, dy=0 gives exactly 160000 and does not.
                    GroundItem best=null; long bestD=160000L;
                    foreach(var gi in _s.Ground.All.Values){ long dx=gi.X-me.X, dy=gi.Y-me.Y, d=dx*dx+dy*dy; if(d<bestD){bestD=d;best=gi;} }
                    if(best!=null) TargetRequests.Select(_s,best.ObjectId,false);
                    else AddChat("（附近没有可以捡的东西）");
                    break;
                }
                case 40:
                {
                    if(tgt is PlayerObject r && r!=_s.World.Me) SocialRequests.Recommend(_s,r.ObjectId); else AddChat("先选一个玩家再推荐");
                    break;
                }
                case 50: if(tgt is PlayerObject c50 && c50!=_s.World.Me) SocialRequests.ChangeLeader(_s,c50.Name); else AddChat("先选要当队长的队员"); break;
                case 56: if(tgt is PlayerObject a56 && a56!=_s.World.Me) SocialRequests.InviteAlly(_s,a56.ObjectId); else AddChat("先选对方血盟的盟主"); break;
                // Both duel ids send the same request. The last argument is true only for id 60.
                case 58: case 60: if(tgt is PlayerObject d58 && d58!=_s.World.Me) SocialRequests.Duel(_s,d58.Name,id==60); else AddChat("先选一个玩家再申请决斗"); break;
                case 59: SocialRequests.Surrender(_s); break;
                case 11 : PartyMatchRequests.Open(_s,true,0); break;
                // Opens the bookmark window, brings it to the front, then asks the server for the
                // saved bookmarks.
                case 64: _bmWnd.Open=true; Front("自由传送"); BookmarkRequests.Load(_s); break;
                case 55:
                case 57:
                case 63:
                    AddChat("（「"+(Names.Action(id)?.Name ?? id.ToString())+"」手机端没有这项）");
                    break;
                default: ActionRequests.Use(_s,id,false,false); break;
            }
        }

        /// <summary>这个物品是不是可以自动使用的弹药。</summary>
        static bool IsShotItem(int itemId)
        {
            // The known shot id list is checked first. After that, the item name is searched for
            // the shot keywords, so shot items missing from that list are still found.
            if(ExAutoSoulShot.IsShot(itemId)) return true;
            var n=Names.Item(itemId);
            return !string.IsNullOrEmpty(n) && (n.Contains("灵魂弹") || n.Contains("魔灵弹") || n.Contains("魂弹"));
        }

        /// <summary>
        /// Records a shortcut waiting to be placed, along with the real time it was picked. The bar
        /// shows its name, or "#" plus the id when there is no name.
        /// </summary>
        void Pend(ShortcutType t,int id,int lv,string name)
        {
            _pendType=t; _pendId=id; _pendLv=lv; _pendAt=UnityEngine.Time.realtimeSinceStartup;
            _bar.Pending=string.IsNullOrEmpty(name)?"#"+id:name;
        }

        UnityEngine.Texture2D ShortcutIcon(Shortcut sc)
        {
            switch(sc.Type)
            {
                case ShortcutType.Item:
                    // An item shortcut's Id is the inventory object id, not the item type. The
                    // item's type is looked up to find the icon. Items no longer held get no icon.
                    return _s.Inventory.Items.TryGetValue(sc.Id,out var it)?UiTex.ItemIcon(it.ItemId):null;
                case ShortcutType.Skill:
                    var icon=Names.SkillIcon(sc.Id);
                    return UiTex.Get(icon);
                case ShortcutType.Action:
                    var act=Names.Action(sc.Id);
                    return act==null?null:UiTex.Get(act.Icon);
                case ShortcutType.Macro:
                {
                    var m=_s.Macros.Find(sc.Id);
                    // 没有图标时显示系统菜单的默认宏图标
                    return UiTex.Get(MacroWnd.IconName(m?.Icon??0)) ?? UiTex.Get("SystemMenuWnd.SystemMenuWnd_df_Macro");
                }
                default: return null;
            }
        }

        /// <summary>按快捷方式的类型使用。</summary>
        void UseShortcut(Shortcut sc)
        {
            switch(sc.Type)
            {
                case ShortcutType.Item:
                {
                    // 弹药切换自动使用，其他道具直接使用
                    if(_s.Inventory.Items.TryGetValue(sc.Id,out var it))
                    {
                        // Pressing a shot item toggles auto-use. It asks to switch auto-use on
                        // when the item is not in AutoShots, and off when it is.
                        if(IsShotItem(it.ItemId))
                        {
                            bool on=!_s.Inventory.AutoShots.Contains(it.ItemId);
                            ExAutoSoulShot.Request(_s,it.ItemId,on);
                        }
                        else ItemRequests.Use(_s,sc.Id);
                        break;
                    }
                    // An item id that is not in the inventory is still sent as a use request.
                    ItemRequests.Use(_s,sc.Id);
                    break;
                }
                case ShortcutType.Skill:
                    // Recipe skills are handled by RecipeSkill. Every other skill is sent with the
                    // bar's force flag and may start repetition.
                    if(!RecipeSkill(sc.Id))
                    {
                        SkillRequests.Use(_s,sc.Id,_bar.ForceOn,false); RepeatStart(sc.Id);
                    }
                    break;
                case ShortcutType.Action:
                    DoAction(sc.Id);
                    break;
                case ShortcutType.Macro:
                    RunMacro(sc.Id);
                    break;
                // Recipe shortcuts and unknown types only post a chat note.
                default: AddChat("（配方这类快捷格还没做）"); break;
            }
        }

        /// <summary>这个技能是不是攻击技能（主动技能，或者未知类型的魔法）。</summary>
        static bool MagicAttack(int skillId)
        {
            int op=Names.SkillOper(skillId);
            // op 1 counts as an attack. For op -1 (unknown), the magic flag decides whether it
            // counts.
            return op==1 || (op==-1 && Names.SkillMagic(skillId)==1);
        }

        // 对目标用攻击技能后持续施放，直到目标倒地、换目标或者技能进入冷却。
        void RepeatStart(int skillId)
        {
            // Cleared first, so any earlier repetition stops even when the new skill does not
            // qualify.
            _repSkill=0;
            if(!MagicAttack(skillId)) return;
            int tid=_s.Target.MyTargetId;
            if(tid==0 || !_s.World.All.TryGetValue(tid,out var t) || t==_s.World.Me || t.IsDead) return;
            // NPCs must be attackable. Players qualify only with force attack on, or when their
            // relation entry says they can be auto-attacked.
            if(!(t is NpcObject n ? n.Attackable : t is PlayerObject && (_bar.ForceOn || _s.WorldExtra.Relations.TryGetValue(tid,out var rel) && rel.AutoAttackable))) return;
            // The force flag is captured now, so later toggles of the bar do not change a running
            // repetition. _repCastEnd=0 means the server has not confirmed a cast yet.
            _repSkill=skillId; _repTarget=tid; _repForce=_bar.ForceOn; _repCastEnd=0; _repSentAt=UnityEngine.Time.time; _repTries=0;
        }
        void RepeatCancel() =>_repSkill=0;

        void RepeatTick()
        {
            // The Cast handler is attached once per state object. A new _s gets its own handler on
            // the next tick.
            if(!ReferenceEquals(_repWired,_s))
            {
                _repWired=_s;
                // 自己开始施法时记下结束时间
                _s.Skills.Cast+=c=>
                {
                    if(_s.World.Me==null || c.CasterId!=_s.World.Me.ObjectId) return;
                    // The cast end is the hit time plus a 0.1 s margin. For example, HitTimeMs
                    // 1500 at time 10 gives 11.6.
                    _meCastEnd=UnityEngine.Time.time+c.HitTimeMs/1000f+0.1f;
                    // Only a cast of the repeated skill confirms the repetition. Casts of other
                    // skills just block resending until they end.
                    if(_repSkill!=0 && c.SkillId==_repSkill) _repCastEnd=_meCastEnd;
                };
            }
            if(_repSkill==0) return;
            if(_s.Target.MyTargetId!=_repTarget || !_s.World.All.TryGetValue(_repTarget,out var t) || t.IsDead) { RepeatCancel(); return; }
            // Unconfirmed phase: resend at most every 0.5 s, up to 4 tries. Time spent casting
            // something else or moving resets the 0.5 s wait, so it counts from when the player is
            // free again.
            if(_repCastEnd<=0)
            {
                if(UnityEngine.Time.time<_meCastEnd) { _repSentAt=UnityEngine.Time.time; return; }   // 正在施放别的技能
                if(_s.World.Me!=null && _s.World.Me.Moving) { _repSentAt=UnityEngine.Time.time; return; }
                if(UnityEngine.Time.time-_repSentAt<0.5f) return;
                if(_repTries>=4) { RepeatCancel(); return; }
                if(_s.Skills.CooldownLeft(_repSkill)>0.05) { RepeatCancel(); return; }
                SkillRequests.Use(_s,_repSkill,_repForce,false);
                _repSentAt=UnityEngine.Time.time; _repTries++;
                return;
            }
            // Confirmed phase: wait for the cast to end. Then stop if the skill is cooling down,
            // otherwise resend and go back to waiting for a fresh confirmation with the try count
            // reset.
            if(UnityEngine.Time.time<_repCastEnd) return;
            if(_s.Skills.CooldownLeft(_repSkill)>0.05) { RepeatCancel(); return; }
            SkillRequests.Use(_s,_repSkill,_repForce,false);
            _repCastEnd=0; _repSentAt=UnityEngine.Time.time; _repTries=0;
        }

        void RunMacro(int id)
        {
            var m=_s.Macros.Find(id);
            if(m==null) { AddChat("找不到这个按键宏"); return; }
            // The runner steps through the macro's commands using real time since startup.
            _s.Macros.Runner.Start(m,UnityEngine.Time.realtimeSinceStartup);
        }

        /// <summary>按技能名字找技能 id：完全相同优先，其次忽略大小写。</summary>
        int SkillByName(string name)
        {
            if(string.IsNullOrEmpty(name)) return 0;
            int pick=0;
            foreach(var sk in _s.Skills.Skills)
            {
                var n=Names.Skill(sk.Id);
                // An exact match returns at once, even if an earlier skill already matched
                // ignoring case. If nothing matches either way, the result is 0.
                if(n==name) return sk.Id;            // 完全相同
                if(pick==0 && n!="" && string.Equals(n,name,StringComparison.OrdinalIgnoreCase)) pick=sk.Id;
            }
            return pick;
        }

        /// <summary>执行一条宏指令。</summary>
        void ExecMacroCmd(MacroCmd c)
        {
            switch(c.Type)
            {
                case L2.State.Macros.MacroType.Skill:
                    // A positive D1 is used as the skill id. Otherwise the skill is found by the
                    // name in Cmd. If neither gives an id, nothing is sent.
                    int sid=c.D1>0?c.D1:SkillByName(c.Cmd);
                    if(sid>0 && !RecipeSkill(sid)) SkillRequests.Use(_s,sid,_bar.ForceOn,false);
                    break;
                case L2.State.Macros.MacroType.Action:
                    DoAction(c.D1);
                    break;
                case L2.State.Macros.MacroType.Shortcut:
                    // Slot keys are page*12+slot, both counted from zero. For example, D1=1, D2=3
                    // gives key 15.
                    if(_s.Shortcuts.Slots.TryGetValue(c.D1*12+c.D2,out var sc) && sc.Type!=ShortcutType.Macro) UseShortcut(sc);   // 不让两个宏互相套娃
                    break;
                case L2.State.Macros.MacroType.Item:
                    // 可能是物品 objectId，也可能是 itemId；两种都认
                    if(_s.Inventory.Items.ContainsKey(c.D1)) ItemRequests.Use(_s,c.D1);
                    else { foreach(var kv in _s.Inventory.Items) if(kv.Value.ItemId==c.D1) { ItemRequests.Use(_s,kv.Key); break; } }
                    break;
                default:
                    // Any other command type is run as a text line.
                    MacroTextLine(c.Cmd);
                    break;
            }
        }

        /// <summary>执行一行文本宏。支持的指令：/target /attack /useskill /useshortcut /sit /stand /walk /run /pickup /assist /invite /leave /action。</summary>
        void MacroTextLine(string line)
        {
            line=(line??"").Trim();
            if(line=="") return;
            // Lines starting with "//" go through the chat send request unchanged. Lines without a
            // leading "/" are said in channel 0.
            if(line.StartsWith("//")) { ChatRequests.Send(_s,line); return; }
            if(!line.StartsWith("/")) { ChatRequests.Say(_s,line,0); return; }   // 一般说话
            int sp=line.IndexOf(' ');
            // The command word is lowercased before matching. Everything after the first space,
            // trimmed, is the argument.
            var word=(sp<0?line:line.Substring(0,sp)).ToLowerInvariant();
            var arg=sp<0?"":line.Substring(sp+1).Trim();
            switch(word)
            {
                case "/useskill": case "/useskillforce": case "/useskillstand":
                {
                    int sid=SkillByName(arg);
                    if(sid==0) { AddChat("按键宏：找不到技能「"+arg+"」"); break; }
                    if(RecipeSkill(sid)) break;
                    // /useskillforce always forces the attack. The other two forms follow the
                    // bar's force flag, and /useskillstand also sets the last flag.
                    SkillRequests.Use(_s,sid,word=="/useskillforce" || _bar.ForceOn,word=="/useskillstand");
                    break;
                }
                case "/target":
                {
                    // 先按 NPC 名匹配，没有名字时用对象名；取最近的那个
                    WorldObject pick=null; long bd=long.MaxValue;
                    foreach(var o in _s.World.All.Values)
                    {
                        var mon=o is NpcObject nn?Names.Npc(nn.NpcId):"";
                        // An NPC is matched by its NPC name. Only when that name is empty is the
                        // object's own name used. The comparison ignores case, and the nearest
                        // match wins.
                        if(!string.Equals(mon!=""?mon:o.Name,arg,StringComparison.OrdinalIgnoreCase)) continue;
                        long dx=o.X-_s.World.Me.X, dy=o.Y-_s.World.Me.Y, dd=dx*dx+dy*dy;
                        if(dd<bd) { bd=dd; pick=o; }
                    }
                    if(pick!=null) TargetRequests.Select(_s,pick.ObjectId,false);
                    else AddChat("按键宏：附近没有「"+arg+"」");
                    break;
                }
                case "/attack": DoAction(2); break;
                // Force attack is switched on just for this one DoAction call, then set back to
                // its earlier state.
                case "/attackforce": { bool was=_bar.ForceOn; _bar.ForceOn=true; DoAction(2); _bar.ForceOn=was; break; }
                // Both words map to the same action id, and likewise /walk and /run below.
                case "/sit": case "/stand": DoAction(0); break;
                case "/walk": case "/run": DoAction(1); break;
                case "/trade": DoAction(3); break;
                case "/nexttarget": DoAction(4); break;
                case "/pickup": DoAction(5); break;
                case "/assist": DoAction(6); break;
                case "/invite": if(arg!="") PartyRequests.Invite(_s,arg,0); else DoAction(7); break;
                case "/leave": DoAction(8); break;
                case "/action": if(int.TryParse(arg,out var aid)) DoAction(aid); break;
                case "/useshortcut":
                {
                    var parts=arg.Split(' ');
                    // The argument is "page slot", both counted from 1. For example, "2 5" gives
                    // key (2-1)*12+(5-1)=16. This is the same key layout ExecMacroCmd uses with
                    // zero-based values. Macro slots are skipped.
                    if(parts.Length==2 && int.TryParse(parts[0],out var pg) && int.TryParse(parts[1],out var ps) && _s.Shortcuts.Slots.TryGetValue((pg-1)*12+(ps-1),out var sc) && sc.Type!=ShortcutType.Macro) UseShortcut(sc);
                    break;
                }
                default: AddChat("手机版还不认得指令「"+word+"」"); break;
            }
        }
    }
}
