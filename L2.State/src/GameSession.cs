/*
 * Ties one logged-in game connection to a set of per-feature state models so that incoming packets
 * can update them. Every state object is created by a field initializer, and these initializers
 * run before the constructor body. The constructor then stores the network client and passes the
 * whole session to PacketRegistry.RegisterAll, which is where packet dispatch gets wired to these
 * models. ItemName and Log are replaceable delegates with harmless defaults. ServerClosed lets the
 * UI react when the server ends the session.
 */
using System;
using L2.Net.Game;
using L2.State.Board;
using L2.State.Bookmarks;
using L2.State.Chat;
using L2.State.Clan;
using L2.State.CommandChannel;
using L2.State.Combat;
using L2.State.Events;
using L2.State.Friends;
using L2.State.Gm;
using L2.State.Henna;
using L2.State.Items;
using L2.State.Lobby;
using L2.State.Macros;
using L2.State.Mail;
using L2.State.Manor;
using L2.State.Map;
using L2.State.Mall;
using L2.State.Npc;
using L2.State.Objects;
using L2.State.Olympiad;
using L2.State.PartyMatch;
using L2.State.Pets;
using L2.State.Premium;
using L2.State.Prompts;
using L2.State.Quests;
using L2.State.Recipe;
using L2.State.Refine;
using L2.State.Screen;
using L2.State.Siege;
using L2.State.Party;
using L2.State.Attribute;
using L2.State.Skills;
using L2.State.Social;
using L2.State.Shortcuts;
using L2.State.Status;
using L2.State.Target;
using L2.State.Trade;
using L2.State.Vehicles;
using L2.State.WorldInfo;

namespace L2.State
{
    /// <summary>
    /// 一次已登录的游戏会话：持有网络客户端 + 各功能的状态模型，
    /// 并把数据包分发（<see cref="PacketRegistry"/>）接到这些模型上。
    /// </summary>
    public sealed class GameSession
    {
        /// <summary>
        /// Readonly and assigned only in the constructor, so the session stays bound to the one
        /// client it was built with.
        /// </summary>
        public readonly GameClient Net;
        public readonly LobbyState Lobby = new LobbyState();
        public readonly WorldObjects World = new WorldObjects();
        public readonly TargetState Target = new TargetState();
        public readonly CombatState Combat = new CombatState();
        public readonly InventoryState Inventory = new InventoryState();
        public readonly SkillState Skills = new SkillState();
        public readonly ShortcutState Shortcuts = new ShortcutState();
        public readonly ChatState Chat = new ChatState();
        public readonly NpcDialogState Npc = new NpcDialogState();
        public readonly PartyState Party = new PartyState();
        public readonly PetState Pet = new PetState();
        public readonly QuestState Quests = new QuestState();
        public readonly ClanState Clan = new ClanState();
        public readonly PrivateStoreState Store = new PrivateStoreState();
        public readonly NpcShopState Shop = new NpcShopState();
        public readonly MyStoreState MyStore = new MyStoreState();
        public readonly TradeState Deal = new TradeState();
        public readonly WarehouseState Warehouse = new WarehouseState();
        public readonly MapState Map = new MapState();
        public readonly PromptState Prompt = new PromptState();
        public readonly EnchantItemState EnchantItem = new EnchantItemState();
        public readonly HennaState Henna = new HennaState();
        public readonly RecipeState Recipe = new RecipeState();
        public readonly FriendState Friends = new FriendState();
        public readonly MacroState Macros = new MacroState();
        public readonly MailState Mail = new MailState();
        public readonly GroundItemState Ground = new GroundItemState();
        public readonly RecipeShopState RecipeShop = new RecipeShopState();
        public readonly PartyMatchState PartyMatch = new PartyMatchState();
        public readonly BookmarkState Bookmarks = new BookmarkState();
        public readonly WorldInfoState WorldInfo = new WorldInfoState();
        public readonly MallState Mall = new MallState();
        public readonly BoardState Board = new BoardState();
        public readonly RefineState Refine = new RefineState();
        public readonly AttributeState Attribute = new AttributeState();
        public readonly PremiumState Premium = new PremiumState();
        public readonly PetInventoryState PetInv = new PetInventoryState();
        public readonly DuelState Duel = new DuelState();
        public readonly RideFishState RideFish = new RideFishState();
        public readonly OlympiadState Olympiad = new OlympiadState();
        public readonly SiegeState Siege = new SiegeState();
        public readonly FreightState Freight = new FreightState();
        public readonly PreviewState Preview = new PreviewState();
        public readonly AuctionState Auction = new AuctionState();
        public readonly ManorSettingState ManorSetting = new ManorSettingState();
        public readonly ManorState Manor = new ManorState();
        public readonly UiTimerState UiTimer = new UiTimerState();
        public readonly WorldEventState Events = new WorldEventState();
        /// <summary>
        /// Each state model is constructed once per session, so a new GameSession starts with
        /// fresh, empty feature state rather than sharing any with an earlier one.
        /// </summary>
        public readonly AcquireSkillState Learn = new AcquireSkillState();

        /// <summary>
        /// 物品 ID → 显示名，给合成/炼金/官庄等对话框把 ID 翻译成名字。
        /// 默认返回 "物品 &lt;id&gt;"。
        /// </summary>
        public Func<int, string> ItemName = id => "物品 " + id;

        /// <summary>服务端强制踢下线时触发（供 UI 跳回登录页并提示）。</summary>
        public event Action ServerClosed;
        /// <summary>
        /// The null-conditional call does nothing when no UI has subscribed. Being internal, only
        /// code in this assembly can raise the event.
        /// </summary>
        internal void RaiseServerClosed() => ServerClosed?.Invoke();

        // 余下尾部包（duel/好友/掌握技能/金币/房宅/社交 + 客户端操作应答）。
        public readonly SocialState Social = new SocialState();
        /// <summary>
        /// These fields are declared after the others but are still initialized in the same
        /// field-initializer pass before the constructor body, so declaration order here has no
        /// effect on registration.
        /// </summary>
        public readonly EtcStatus Etc = new EtcStatus();
        public readonly PartyExtraState PartyExtra = new PartyExtraState();
        public readonly CommandChannelState Channel = new CommandChannelState();
        public readonly ClanExtraState ClanExtra = new ClanExtraState();
        public readonly PostContactState Contacts = new PostContactState();
        public readonly WorldExtraState WorldExtra = new WorldExtraState();
        public readonly SkillExtraState SkillExtra = new SkillExtraState();
        public readonly LobbyExtraState LobbyExtra = new LobbyExtraState();
        public readonly QuestExtraState QuestExtra = new QuestExtraState();
        public readonly ItemExtraState ItemExtra = new ItemExtraState();
        public readonly StatusExtraState StatusExtra = new StatusExtraState();
        public readonly ScreenState Screen = new ScreenState();
        public readonly VehicleState Vehicles = new VehicleState();
        public readonly EventExtraState EventExtra = new EventExtraState();
        public readonly GmViewState GmView = new GmViewState();

        /// <summary>转发一行文本到客户端日志（UI 可订阅）。</summary>
        public Action<string> Log = _ => { };

        public GameSession(GameClient net)
        {
            // Net is assigned before RegisterAll runs, so registration code that reads session.Net
            // sees the client rather than null.
            Net = net;
            // The session passes itself to the registry after every field already holds its state
            // object. This ordering matters: if RegisterAll were moved into a field initializer,
            // or before the Net assignment, it could see null members.
            PacketRegistry.RegisterAll(this);
        }
    }
}
