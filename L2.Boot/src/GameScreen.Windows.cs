/*
 * Maps the game-screen windows to the code that draws them and handles the top-menu buttons that
 * toggle them. Wnd turns a Chinese window key into a triple: an action that draws the window from
 * the shared session state in _s, a predicate that tells whether it is open, and a getter for its
 * screen rectangle. MenuPick takes an English menu key, flips the matching window's Open flag, and
 * calls Front with the Chinese key that Wnd recognises. For several windows it also sends a
 * request through the L2.State request helpers, but only when the window has just been opened.
 */
using System;
using L2.Net;
using L2.State;
using L2.UI.Common;
using L2.UI.Windows;
using UnityEngine;
using W = L2.World;

namespace L2.Boot
{
    public sealed partial class GameScreen : MonoBehaviour
    {
        // 键 → （画什么、开着吗、屏幕范围）
        (Action draw, Func<bool> open, Func<Rect> rect) Wnd(string k)
        {
            // Every branch returns lambdas rather than values, so _s and the window fields are
            // read each time the caller invokes them, not when Wnd runs. A caller can keep the
            // triple and still see the current inventory, skills or open state later.
            switch (k)
            {
                case "状态":
                    return (() => _stWnd.Draw(_s.World.Me, _s.World.My), () => _stWnd.Open, () => _stWnd.ScreenRect);
                case "道具":
                    return (() => _invWnd.Draw(_s.Inventory, _s.World.My), () => _invWnd.Open, () => _invWnd.ScreenRect);
                case "技能":
                    return (() => _skWnd.Draw(_s.Skills), () => _skWnd.Open, () => _skWnd.ScreenRect);
                // Beside is filled in each time the enchant window is drawn, so it follows the
                // skill window if that window moves. The skill window's screen rectangle is
                // divided by L2Gui.S to turn it back into logical units. For example, if S is 2
                // and the skill window sits at x = 400 with width 300, Beside gets x = 200 and
                // width 150.
                case "技能强化":
                    // 让强化窗口紧挨着技能窗口摆（外面的技能窗口的逻辑坐标）
                    return (() => { _enWnd.Beside = new Rect(_skWnd.ScreenRect.x / L2Gui.S,
                        _skWnd.ScreenRect.y / L2Gui.S,
                        _skWnd.ScreenRect.width / L2Gui.S,
                        _skWnd.ScreenRect.height / L2Gui.S);
                        // 显示当前等级 = 已学的同名技能的等级（没学过视为 0）
                        var cur = _s.Skills.Find(_s.Skills.Enchant.SkillId);
                        // Find returns null when the skill being enchanted has not been learned,
                        // and the window is then given level 0 instead of a missing object.
                        _enWnd.Draw(_s.Skills.Enchant, cur != null ? cur.Level : 0); },
                        () => _enWnd.Open, () => _enWnd.ScreenRect);
                case "动作":
                    return (() => _actWnd.Draw(), () => _actWnd.Open, () => _actWnd.ScreenRect);
                case "召唤":
                    return (() => _petWnd.Draw(_s.Pet), () => _petWnd.Open, () => _petWnd.ScreenRect);
                case "任务":
                    return (() => _questWnd.Draw(_s.Quests), () => _questWnd.Open, () => _questWnd.ScreenRect);
                case "摊位":
                    return (() => _psWnd.Draw(_s.Store), () => _psWnd.Open, () => _psWnd.ScreenRect);
                case "商店":
                    return (() => _shopWnd.Draw(_s.Shop), () => _shopWnd.Open, () => _shopWnd.ScreenRect);
                case "兑换":
                    return (() => _msWnd.Draw(_s.Shop), () => _msWnd.Open, () => _msWnd.ScreenRect);
                case "我的摊位":
                    return (() => _myStoreWnd.Draw(_s.MyStore), () => _myStoreWnd.Open, () => _myStoreWnd.ScreenRect);
                case "交易":
                    // The trade window has no Open flag of its own. It counts as open while the
                    // deal has a non-zero partner, so it opens and closes as the deal's partner
                    // field changes.
                    return (() => _tradeWnd.Draw(_s.Deal), () => _s.Deal.Partner != 0, () => _tradeWnd.ScreenRect);
                case "仓库":
                    return (() => _whWnd.Draw(_s.Warehouse), () => _whWnd.Open, () => _whWnd.ScreenRect);
                case "血盟":
                    return (() => _clanWnd.Draw(_s.Clan), () => _clanWnd.Open, () => _clanWnd.ScreenRect);
                case "地图":
                    return (() => _mapWnd.Draw(), () => _mapWnd.Open, () => _mapWnd.ScreenRect);
                case "物品强化":
                    // From here on, several windows take their open state from the state object,
                    // such as _s.EnchantItem.Open, rather than from the window. MenuPick never
                    // toggles these.
                    return (() => _ieWnd.Draw(_s.EnchantItem, _s.Inventory), () => _s.EnchantItem.Open, () => _ieWnd.ScreenRect);
                case "纹样":
                    return (() => _hennaWnd.Draw(_s.Henna), () => _s.Henna.Open, () => _hennaWnd.ScreenRect);
                case "生产":
                    return (() => _recipeWnd.Draw(_s.Recipe), () => _s.Recipe.Open, () => _recipeWnd.ScreenRect);
                case "好友":
                    return (() => _friendWnd.Draw(_s.Friends), () => _friendWnd.Open, () => _friendWnd.ScreenRect);
                case "按键宏":
                    return (() => _macroWnd.Draw(_s.Macros), () => _macroWnd.Open, () => _macroWnd.ScreenRect);
                case "寻找队友":
                    return (() => _pmWnd.Draw(_s.PartyMatch), () => _pmWnd.Open, () => _pmWnd.ScreenRect);
                case "诉求":
                    return (() => _ptnWnd.Draw(), () => _ptnWnd.Open, () => _ptnWnd.ScreenRect);
                case "商城":
                    return (() => _mallWnd.Draw(_s.Mall), () => _mallWnd.Open, () => _mallWnd.ScreenRect);
                case "布告栏":
                    return (() => _boardWnd.Draw(), () => _boardWnd.Open, () => _boardWnd.ScreenRect);
                case "精炼":
                    // Refining and cancelling share one window object, _refWnd. Each key picks its
                    // own draw method, its own open flag on _s.Refine, and its own rectangle, so
                    // both panels can be tested separately.
                    return (() => _refWnd.Draw(_s.Refine, _s.Inventory), () => _s.Refine.MakeOpen, () => _refWnd.ScreenRect);
                case "取消精炼":
                    return (() => _refWnd.DrawCancel(_s.Refine, _s.Inventory), () => _s.Refine.CancelOpen, () => _refWnd.CancelRect);
                case "属性强化":
                    return (() => _attrWnd.Draw(_s.Attribute, _s.Inventory), () => _s.Attribute.EnchantOpen, () => _attrWnd.ScreenRect);
                case "属性去除":
                    return (() => _attrWnd.DrawRemove(_s.Attribute, _s.Inventory), () => _s.Attribute.RemoveOpen, () => _attrWnd.RemoveRect);
                case "领取道具":
                    return (() => _premWnd.Draw(_s.Premium), () => _s.Premium.ListOpen, () => _premWnd.ScreenRect);
                case "奥林匹亚比赛":
                    // The three Olympiad keys also share one window object, split by separate draw
                    // methods, flags and rects. The four siege keys below follow the same pattern.
                    return (() => _olyWnd.DrawList(_s.Olympiad), () => _s.Olympiad.ListOpen, () => _olyWnd.ListRect);
                case "奥林匹亚结果":
                    return (() => _olyWnd.DrawResult(_s.Olympiad), () => _s.Olympiad.ResultOpen, () => _olyWnd.ResultRect);
                case "英雄名单":
                    return (() => _olyWnd.DrawHeroes(_s.Olympiad), () => _s.Olympiad.HeroOpen, () => _olyWnd.HeroRect);
                case "攻城资讯":
                    return (() => _siegeWnd.DrawInfo(_s.Siege), () => _s.Siege.InfoOpen, () => _siegeWnd.InfoRect);
                case "城堡一览":
                    return (() => _siegeWnd.DrawCastles(_s.Siege), () => _s.Siege.CastlesOpen, () => _siegeWnd.CastlesRect);
                case "要塞一览":
                    return (() => _siegeWnd.DrawForts(_s.Siege), () => _s.Siege.FortsOpen, () => _siegeWnd.FortsRect);
                case "领地战":
                    return (() => _siegeWnd.DrawDominion(_s.Siege), () => _s.Siege.DominionOpen, () => _siegeWnd.DomRect);
                case "货运":
                    return (() => _freightWnd.Draw(_s.Freight), () => _s.Freight.Open, () => _freightWnd.ScreenRect);
                case "试穿":
                    return (() => _previewWnd.Draw(_s.Preview), () => _s.Preview.Open, () => _previewWnd.ScreenRect);
                case "物品拍卖":
                    return (() => _auctionWnd.Draw(_s.Auction), () => _s.Auction.Open, () => _auctionWnd.ScreenRect);
                case "庄园":
                    // The manor and manor-settings windows count as open whenever their Mode is
                    // non-zero. Setting Mode to 0 is what closes them.
                    return (() => _manorWnd.Draw(_s.Manor), () => _s.Manor.Mode != 0, () => _manorWnd.ScreenRect);
                case "庄园设定":
                    return (() => _manorSetWnd.Draw(_s.ManorSetting), () => _s.ManorSetting.Mode != 0, () => _manorSetWnd.ScreenRect);
                case "技能学习":
                    return (() => _learnWnd.Draw(_s.Learn), () => _s.Learn.Open, () => _learnWnd.ScreenRect);
                case "自由传送":
                    return (() => _bmWnd.Draw(_s.Bookmarks), () => _bmWnd.Open, () => _bmWnd.ScreenRect);
                case "邮件箱":
                    return (() => _mailWnd.Draw(_s.Mail), () => _mailWnd.Open, () => _mailWnd.ScreenRect);
                case "工坊":
                    return (() => _rsWnd.Draw(_s.RecipeShop), () => _rsWnd.Open, () => _rsWnd.ScreenRect);
                // Any key not listed here falls through to the system window. This includes "系统",
                // which MenuPick passes to Front and which has no case of its own.
                default:
                    return (() => _sysWnd.Draw(), () => _sysWnd.Open, () => _sysWnd.ScreenRect);
            }
        }

        /// <summary>
        /// Menu keys are English, while the keys passed to Front are the Chinese window keys used
        /// by Wnd. The flag is flipped before Front is called, and the request that follows checks
        /// the new value.
        /// </summary>
        void MenuPick(string key)
        {
            switch (key)
            {
                case "Character":
                    _stWnd.Open = !_stWnd.Open;
                    Front("状态");
                    break;
                case "Inventory":
                    _invWnd.Open = !_invWnd.Open;
                    Front("道具");
                    // The list is requested only on the close-to-open change, so closing the
                    // inventory sends nothing. Every reopening asks for the list again.
                    if (_invWnd.Open) L2.State.Items.ItemRequests.RequestList(_s);
                    break;
                case "Skill":
                    _skWnd.Open = !_skWnd.Open;
                    Front("技能");
                    if (_skWnd.Open) L2.State.Skills.SkillRequests.RequestList(_s);
                    break;
                case "Action":
                    _actWnd.Open = !_actWnd.Open;
                    Front("动作");
                    break;
                case "SystemMenu":
                    _sysWnd.Open = !_sysWnd.Open;
                    // There is no "系统" case in Wnd, so this key resolves to Wnd's default branch,
                    // which is _sysWnd.
                    Front("系统");
                    break;
                case "Quest":
                    _questWnd.Open = !_questWnd.Open;
                    Front("任务");
                    if (_questWnd.Open) L2.State.Quests.QuestRequests.RequestList(_s);
                    break;
                case "Clan":
                    _clanWnd.Open = !_clanWnd.Open;
                    Front("血盟");
                    // Clan members are requested only if the window is now open and the character
                    // belongs to a clan. Opening the window outside a clan sends no request.
                    if (_clanWnd.Open && _s.Clan.InClan) L2.State.Clan.ClanRequests.RequestMembers(_s);
                    break;
                case "Board":
                    // The board is not toggled here. The key is handed on to SystemPick as
                    // "Board", unlike the Wnd key "布告栏".
                    SystemPick("Board");
                    break;
                case "Shop":
                    _mallWnd.Open = !_mallWnd.Open;
                    Front("商城");
                    if (_mallWnd.Open) L2.State.Mall.MallRequests.Open(_s);
                    break;
                case "Map":
                    _mapWnd.Open = !_mapWnd.Open;
                    Front("地图");
                    if (_mapWnd.Open) L2.State.WorldInfo.WorldInfoRequests.Load(_s);
                    break;
                default:
                    // 这些视窗协议还没做，先给一条提示
                    AddChat("（" + key + " 视窗还没做，下一批）");
                    break;
            }
        }
    }
}
