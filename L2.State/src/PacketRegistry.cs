/*
 * Maps incoming server packet codes to the methods that handle them for one game session.
 * RegisterAll takes the session's network dispatcher and adds one lambda per code, through either
 * Register or RegisterEx. Each lambda captures the session, so its handler reads and updates
 * shared session state when that packet arrives later, not while registering. After the inline
 * table, a series of feature classes receive the session and add their own handlers. Registering
 * parses and sends nothing.
 */
using L2.State.Lobby;

namespace L2.State
{
    /// <summary>把 GameClient 的所有 opcode 分发器挂到对应的处理器上。</summary>
    internal static class PacketRegistry
    {
        /// <summary>
        /// The lambdas do not run here. Each runs later, when the dispatcher delivers its code, and
        /// then sees the session as it is at that moment. The session must already expose Net and
        /// Log when the first packet comes in.
        /// </summary>
        public static void RegisterAll(GameSession s)
        {
            // Every inline registration below goes to this one dispatcher object, so the session
            // and the dispatcher share the handler table.
            var c = s.Net;
            // The character-lobby codes come first. The handlers in this group take the same
            // reader-and-session pair as every other handler in the table.
            c.Register(0x09,
                r => CharSelectionInfo.Handle(r, s));
            c.Register(0x0B, r => CharSelected.Handle(r, s));
            // Create and delete each get two codes, one for success and one for failure. They map
            // to separate methods on the same class, so the outcome is known from the code alone,
            // before any body is read.
            c.Register(0x0F, r => CharCreateResult.Ok(r, s));
            c.Register(0x10, r => CharCreateResult.Fail(r, s));
            c.Register(0x1D, r => CharCreateResult.DeleteOk(r, s));
            c.Register(0x1E, r => CharCreateResult.DeleteFail(r, s));
            // The packet body is ignored. The message goes to the session's Log delegate before
            // the closed event is raised, so the log line comes before anything that subscribers
            // do in response.
            c.Register(0x20, _ =>
            { s.Log.Invoke("服务器要求离线（ServerClose）"); s.RaiseServerClosed(); });

            // ---- 商店（NPC 买卖表）、私人商店列表、交易 ----
            c.Register(0xA2, r => Objects.StoreMsg.Handle(r, s));
            c.Register(0xA1, r => Trade.PrivateStoreListSell.Handle(r, s));
            c.Register(0xBE, r => Trade.PrivateStoreListBuy.Handle(r, s));
            // RegisterEx takes the same kind of numeric code as Register, but the same number can
            // appear in both calls with unrelated handlers. Ex 0xB7 here goes to the buy/sell
            // list, while plain 0xB7 further down deletes a pet. Always read a code together with
            // the method that registered it.
            c.RegisterEx(0xB7, r => Trade.ExBuySellList.Handle(r, s));
            c.Register(0xD0, r => Trade.MultiSellList.Handle(r, s));
            c.Register(0xA0, r => Trade.PrivateStoreManageListSell.Handle(r, s));
            c.Register(0xBD, r => Trade.PrivateStoreManageListBuy.Handle(r, s));
            c.Register(0x70, r => Trade.TradePackets.Ask(r, s));
            c.Register(0x14, r => Trade.TradePackets.Start(r, s));
            c.Register(0x1A, r => Trade.TradePackets.OwnAdd(r, s));
            c.Register(0x1B, r => Trade.TradePackets.OtherAdd(r, s));
            // The body of this handler is empty, so this code changes no session state here.
            c.Register(0x81, r => { });
            c.Register(0x82, r => Trade.TradePackets.OtherOk(r, s));
            c.Register(0x53, r => Trade.TradePackets.OwnOk(r, s));
            c.Register(0x1C, r => Trade.TradePackets.Done(r, s));
            // One warehouse list method serves two codes. The boolean tells it which code arrived:
            // true for 0x41, false for 0x42.
            c.Register(0x41, r => Trade.WarehousePackets.List(r, s, true));
            c.Register(0x42, r => Trade.WarehousePackets.List(r, s, false));
            // This is a second no-op body, like the one for 0x81 above.
            c.Register(0x43, r => { });
            // StoreMsg.Handle is also registered for 0xA2, 0xE1 and Ex 0x80. Changes to that
            // method affect all four codes at once.
            c.Register(0xBF, r => Objects.StoreMsg.Handle(r, s));
            c.Register(0xE1, r => Objects.StoreMsg.Handle(r, s));
            c.RegisterEx(0x80, r => Objects.StoreMsg.Handle(r, s));

            // ---- Ex 子系统 · NPC 的 HTML · tutorial 页 ----
            c.RegisterEx(0x0C, r => Items.ExAutoSoulShot.Handle(r, s));
            c.Register(0x19, r => Npc.NpcHtml.Handle(r, s));
            // The same NPC HTML handler takes plain 0x19 and Ex 0x8D, so both packet forms must
            // stay readable by one parser.
            c.RegisterEx(0x8D, r => Npc.NpcHtml.Handle(r, s));
            c.Register(0xA6, r => Npc.NpcHtml.Tutorial(r, s));

            // ---- 地图对象 ----
            c.Register(0x32, r => Objects.UserInfo.Handle(r, s));
            c.Register(0x31, r => Objects.CharInfo.Handle(r, s));
            c.Register(0x0C, r => Objects.NpcInfo.Handle(r, s));
            // Plain 0x08 deletes an object, while Ex 0x08 is the party-match member list. The same
            // number is registered for different purposes on the two sides.
            c.Register(0x08, r => Objects.DeleteObject.Handle(r, s));
            c.Register(0x2F, r => Movement.MoveToLocation.Handle(r, s));
            c.Register(0x47, r => Movement.StopMove.Handle(r, s));
            c.Register(0x79, r => Movement.ValidateLocation.Handle(r, s));
            c.Register(0x72, r => Movement.MoveToPawn.Handle(r, s));
            c.Register(0x28, r => Movement.ChangeMoveType.Handle(r, s));
            c.Register(0x22, r => Movement.TeleportToLocation.Handle(r, s));
            c.Register(0x18, r => Status.StatusUpdate.Handle(r, s));
            c.Register(0x29, r => Status.ChangeWaitType.Handle(r, s));
            c.Register(0xB9, r => Target.MyTargetSelected.Handle(r, s));
            c.Register(0x23, r => Target.TargetSelected.Handle(r, s));
            c.Register(0x24, r => Target.TargetUnselected.Handle(r, s));
            c.Register(0x33, r => Combat.Attack.Handle(r, s));
            c.Register(0x25, r => Combat.AutoAttackStart.Handle(r, s));
            c.Register(0x26, r => Combat.AutoAttackStop.Handle(r, s));
            // Die is registered at code 0x00, so the dispatcher must handle zero as a valid key.
            c.Register(0x00, r => Combat.Die.Handle(r, s));
            c.Register(0x01, r => Combat.Revive.Handle(r, s));
            c.Register(0x1F, r => Combat.ActionFail.Handle(r, s));
            c.Register(0x11, r => Items.ItemList.Handle(r, s));
            c.Register(0x21, r => Items.InventoryUpdate.Handle(r, s));
            c.Register(0x5F, r => Skills.SkillList.Handle(r, s));
            c.Register(0xC7, r => Skills.SkillCoolTime.Handle(r, s));
            c.Register(0x48, r => Skills.MagicSkillUse.Handle(r, s));
            c.RegisterEx(0x2A, r => Skills.ExEnchantSkillInfo.Handle(r, s));
            c.RegisterEx(0x5E, r => Skills.ExEnchantSkillInfoDetail.Handle(r, s));
            c.RegisterEx(0xA7, r => Skills.ExEnchantSkillResult.Handle(r, s));
            // 附魔技能表。
            c.RegisterEx(0x29, r => Skills.ExEnchantSkillList.Handle(r, s));
            c.Register(0x45, r => Shortcuts.ShortCutInit.Handle(r, s));
            c.Register(0x44, r => Shortcuts.ShortCutRegister.Handle(r, s));
            c.Register(0x4A, r => Chat.CreatureSay.Handle(r, s));

            // ---- 系统消息 ----
            c.Register(0x62, r => Chat.SystemMessage.Handle(r, s));

            // ---- 队伍 ----
            c.Register(0x4E, r => Party.PartyPackets.All(r, s));
            // Plain 0x4E here is the full party list, while Ex 0x4E further down starts a duel.
            c.Register(0x4F, r => Party.PartyPackets.Add(r, s));
            c.Register(0x50, r => Party.PartyPackets.DeleteAll(r, s));
            c.Register(0x51, r => Party.PartyPackets.Delete(r, s));
            c.Register(0x52, r => Party.PartyPackets.Update(r, s));
            c.Register(0x39, r => Party.PartyPackets.Ask(r, s));

            // ---- 宠物 ----
            c.Register(0xB2, r => Pets.PetPackets.Info(r, s));
            c.Register(0xB6, r => Pets.PetPackets.Status(r, s));
            // This plain 0xB7 is separate from the Ex 0xB7 buy/sell list registered near the top.
            c.Register(0xB7, r => Pets.PetPackets.Delete(r, s));
            c.Register(0xB1, r => Pets.PetPackets.Show(r, s));

            // ---- 状态效果列表 ----
            c.Register(0x85, r => Skills.AbnormalStatusUpdate.Handle(r, s));

            // ---- 任务 ----
            c.Register(0x86, r => Quests.QuestPackets.List(r, s));

            // ---- 家族 ----
            c.Register(0x5A, r => Clan.ClanPackets.All(r, s));
            c.Register(0x5B, r => Clan.ClanPackets.Update(r, s));
            c.Register(0x5C, r => Clan.ClanPackets.Add(r, s));
            c.Register(0x5D, r => Clan.ClanPackets.Delete(r, s));
            c.Register(0x88, r => Clan.ClanPackets.DeleteAll(r, s));
            c.Register(0x8E, r => Clan.ClanPackets.Info(r, s));
            c.Register(0x2C, r => Clan.ClanPackets.Ask(r, s));
            c.Register(0x2D, r => Clan.ClanPackets.Joined(r, s));
            c.RegisterEx(0x3E, r => Clan.ClanPackets.MemberInfo(r, s));
            c.RegisterEx(0x3D, r => Clan.ClanPackets.PowerInfo(r, s));
            c.RegisterEx(0x3F, r => Clan.ClanPackets.WarList(r, s));
            c.RegisterEx(0x3C, r => Clan.ClanPackets.GradeList(r, s));
            c.Register(0x2A, r => Clan.ClanPackets.ManagePower(r, s));
            c.Register(0xF2, r => Map.MapPackets.Time(r, s));
            c.Register(0x73, r => Map.MapPackets.Ssq(r, s));
            c.Register(0xBA, r => Map.MapPackets.PartyPos(r, s));
            c.Register(0xF3, r => Prompts.ConfirmDlg.Handle(r, s));
            c.Register(0x6B, r => Prompts.SetupGauge.Handle(r, s));
            // Ex 0x39 is the screen message, while plain 0x39 is the party invite above. Again,
            // the registering method tells them apart.
            c.RegisterEx(0x39, r => Prompts.ExShowScreenMessage.Handle(r, s));
            c.RegisterEx(0x8E, r => Prompts.UiTimerState.Handle(r, s));
            c.Register(0x30, r => Chat.NpcSay.Handle(r, s));
            c.Register(0x7C, r => Items.ChooseInventoryItem.Handle(r, s));
            c.Register(0x87, r => Items.EnchantResult.Handle(r, s));
            c.RegisterEx(0x81,
                r => Items.ExPutEnchantTargetItemResult.Handle(r, s));
            c.RegisterEx(0x82,
                r => Items.ExPutEnchantSupportItemResult.Handle(r, s));
            c.Register(0xF9, r => Status.EtcStatusUpdate.Handle(r, s));
            c.Register(0xEE, r => Henna.HennaEquipList.Handle(r, s));
            c.Register(0xE6, r => Henna.HennaRemoveList.Handle(r, s));
            // HennaItemInfo has two entry points, Draw for 0xE4 and Remove for 0xE7, so each code
            // picks the direction before the body is read.
            c.Register(0xE4, r => Henna.HennaItemInfo.Draw(r, s));
            c.Register(0xE7, r => Henna.HennaItemInfo.Remove(r, s));
            c.Register(0xE5, r => Henna.HennaInfo.Handle(r, s));
            c.Register(0xDC, r => Recipe.RecipeBookItemList.Handle(r, s));
            c.Register(0xDD, r => Recipe.RecipeItemMakeInfo.Handle(r, s));
            c.Register(0x75, r => Friends.FriendPackets.All(r, s));
            // The friend list has two codes: 0x75 goes to All and 0x58 to AllExt. They are kept as
            // separate methods on the same class.
            c.Register(0x58, r => Friends.FriendPackets.AllExt(r, s));
            c.Register(0x76, r => Friends.FriendPackets.One(r, s));
            c.Register(0x77, r => Friends.FriendPackets.Status(r, s));
            c.Register(0x78, r => Friends.FriendPackets.Say(r, s));
            c.Register(0x83, r => Friends.FriendPackets.Ask(r, s));
            c.Register(0xE8, r => Macros.SendMacroList.Handle(r, s));
            // Ground items use three codes, one each for Spawn, Drop and Get. The session's view
            // of an item on the ground depends on all three.
            c.Register(0x05, r => Items.GroundItemPackets.Spawn(r, s));
            c.Register(0x16, r => Items.GroundItemPackets.Drop(r, s));
            c.Register(0x17, r => Items.GroundItemPackets.Get(r, s));
            c.Register(0xDE, r => Recipe.RecipeShopPackets.Manage(r, s));
            c.Register(0xDF, r => Recipe.RecipeShopPackets.Sell(r, s));
            c.Register(0xE0, r => Recipe.RecipeShopPackets.Info(r, s));
            c.RegisterEx(0xAA, r => Mail.MailPackets.Inbox(r, s));
            c.RegisterEx(0xAC, r => Mail.MailPackets.Outbox(r, s));
            c.RegisterEx(0xAB, r => Mail.MailPackets.Received(r, s));
            c.RegisterEx(0xAD, r => Mail.MailPackets.SentOne(r, s));
            c.RegisterEx(0xB2, r => Mail.MailPackets.Attachable(r, s));
            c.RegisterEx(0xB3, r => Mail.MailPackets.ChangeState(r, s));
            c.RegisterEx(0xA9, r => Mail.MailPackets.Arrived(r, s));
            // Mail Arrived is reached from two Ex codes, 0xA9 and 0x2E. Both must carry a body
            // that this one method can read.
            c.RegisterEx(0x2E, r => Mail.MailPackets.Arrived(r, s));
            c.RegisterEx(0xB4, r => Mail.MailPackets.SentOk(r, s));
            c.Register(0x27, r => Social.SocialPackets.Action(r, s));
            // Ex 0xBB asks about a couple, while plain 0xBB a few lines below asks about an
            // alliance. They are different handlers on the same class.
            c.RegisterEx(0xBB, r => Social.SocialPackets.AskCouple(r, s));
            c.RegisterEx(0xC1, r => Social.SocialPackets.Rotation(r, s));
            c.RegisterEx(0x4C, r => Social.SocialPackets.AskDuel(r, s));
            c.Register(0xBB, r => Social.SocialPackets.AskAlly(r, s));
            c.Register(0x9C, r => PartyMatch.PartyMatchPackets.List(r, s));
            c.Register(0x9D, r => PartyMatch.PartyMatchPackets.Detail(r, s));
            // Ex 0x08 and 0x09 are party-match handlers, while plain 0x08 and 0x09 are object
            // deletion and character selection. The tables do not collide only as long as the two
            // methods stay separate.
            c.RegisterEx(0x08, r => PartyMatch.PartyMatchPackets.Members(r, s));
            c.RegisterEx(0x09, r => PartyMatch.PartyMatchPackets.Close(r, s));
            c.RegisterEx(0x0A, r => PartyMatch.PartyMatchPackets.Manage(r, s));
            c.RegisterEx(0x35, r => PartyMatch.PartyMatchPackets.Ask(r, s));
            c.RegisterEx(0x36, r => PartyMatch.PartyMatchPackets.WaitList(r, s));
            c.RegisterEx(0x84, r => Bookmarks.BookmarkPackets.Info(r, s));
            c.Register(0x7B, r => Board.BoardPackets.Show(r, s));
            c.RegisterEx(0x46, r => WorldInfo.WorldInfoPackets.CursedList(r, s));
            c.RegisterEx(0x47,
                r => WorldInfo.WorldInfoPackets.CursedLocation(r, s));
            c.RegisterEx(0x92, r => WorldInfo.WorldInfoPackets.Dominion(r, s));
            c.RegisterEx(0xD5, r => Mall.MallPackets.Points(r, s));
            c.RegisterEx(0xD6, r => Mall.MallPackets.List(r, s));
            c.RegisterEx(0xD7, r => Mall.MallPackets.Info(r, s));
            c.RegisterEx(0xD8, r => Mall.MallPackets.Bought(r, s));
            // Ex 0xDC lists recent mall purchases, while plain 0xDC is the recipe book list.
            c.RegisterEx(0xDC, r => Mall.MallPackets.RecentList(r, s));
            c.RegisterEx(0x51, r => Refine.RefinePackets.ShowMake(r, s));
            c.RegisterEx(0x52, r => Refine.RefinePackets.ShowCancel(r, s));
            c.RegisterEx(0x53, r => Refine.RefinePackets.PutItem(r, s));
            c.RegisterEx(0x54, r => Refine.RefinePackets.PutRefiner(r, s));
            c.RegisterEx(0x55, r => Refine.RefinePackets.PutGem(r, s));
            c.RegisterEx(0x56, r => Refine.RefinePackets.Result(r, s));
            c.RegisterEx(0x57, r => Refine.RefinePackets.PutCancelItem(r, s));
            c.RegisterEx(0x58, r => Refine.RefinePackets.CancelResult(r, s));
            c.RegisterEx(0x62, r => Attribute.AttributePackets.Choose(r, s));
            c.RegisterEx(0x61, r => Attribute.AttributePackets.EnchantResult(r, s));
            c.RegisterEx(0x74, r => Attribute.AttributePackets.RemoveWindow(r, s));
            c.RegisterEx(0x75, r => Attribute.AttributePackets.RemoveResult(r, s));
            c.RegisterEx(0x85, r => Premium.PremiumPackets.Notify(r, s));
            c.RegisterEx(0x86, r => Premium.PremiumPackets.List(r, s));
            c.Register(0xB3, r => Pets.PetInventoryPackets.List(r, s));
            c.Register(0xB4, r => Pets.PetInventoryPackets.Update(r, s));
            c.RegisterEx(0x4D, r => Social.DuelPackets.Ready(r, s));
            // Ex codes 0x4D to 0x50 form a run of four duel handlers: Ready, Start, End and
            // UserInfo.
            c.RegisterEx(0x4E, r => Social.DuelPackets.Start(r, s));
            c.RegisterEx(0x4F, r => Social.DuelPackets.End(r, s));
            c.RegisterEx(0x50, r => Social.DuelPackets.UserInfo(r, s));
            c.Register(0x8C, r => Social.RideFishPackets.Ride(r, s));
            // Fishing mixes code kinds: riding is plain 0x8C, while the fishing steps are Ex 0x1E,
            // 0x27, 0x28 and 0x1F.
            c.RegisterEx(0x1E, r => Social.RideFishPackets.Start(r, s));
            c.RegisterEx(0x27, r => Social.RideFishPackets.Combat(r, s));
            c.RegisterEx(0x28, r => Social.RideFishPackets.Regen(r, s));
            c.RegisterEx(0x1F, r => Social.RideFishPackets.End(r, s));
            c.RegisterEx(0x7C, r => Olympiad.OlympiadPackets.Mode(r, s));
            c.RegisterEx(0x7A, r => Olympiad.OlympiadPackets.UserInfo(r, s));
            c.RegisterEx(0x7B, r => Olympiad.OlympiadPackets.Spelled(r, s));
            c.RegisterEx(0x2D, r => Olympiad.OlympiadPackets.MatchEnd(r, s));
            c.RegisterEx(0xD4, r => Olympiad.OlympiadPackets.Receive(r, s));
            c.RegisterEx(0x79, r => Olympiad.OlympiadPackets.HeroList(r, s));
            c.Register(0xC9, r => Siege.SiegePackets.Info(r, s));
            c.Register(0xCA, r => Siege.SiegePackets.Attackers(r, s));
            c.Register(0xCB, r => Siege.SiegePackets.Defenders(r, s));
            // Siege handlers also mix code kinds: 0xC9 to 0xCB are plain, and the castle, fort,
            // dominion and war codes are Ex.
            c.RegisterEx(0x14, r => Siege.SiegePackets.Castles(r, s));
            c.RegisterEx(0x15, r => Siege.SiegePackets.Forts(r, s));
            c.RegisterEx(0x17, r => Siege.SiegePackets.FortSiege(r, s));
            c.RegisterEx(0x7D, r => Siege.SiegePackets.FortMap(r, s));
            c.RegisterEx(0x90, r => Siege.SiegePackets.Dominion(r, s));
            c.RegisterEx(0xA3, r => Siege.SiegePackets.WarStart(r, s));
            c.RegisterEx(0xA4, r => Siege.SiegePackets.WarEnd(r, s));
            c.Register(0xC8, r => Trade.FreightPackets.ToList(r, s));
            c.Register(0xD2, r => Trade.FreightPackets.Sendable(r, s));
            c.Register(0xF5, r => Trade.PreviewPackets.List(r, s));
            c.Register(0xF6, r => Trade.PreviewPackets.Info(r, s));
            c.RegisterEx(0x68, r => Trade.AuctionPackets.Info(r, s));
            c.RegisterEx(0x22, r => Manor.ManorPackets.List(r, s));
            c.Register(0xE9, r => Manor.ManorPackets.BuySeed(r, s));
            c.RegisterEx(0x2C, r => Manor.ManorPackets.SellCrops(r, s));
            c.RegisterEx(0x26, r => Manor.ManorSettingPackets.Seeds(r, s));
            c.RegisterEx(0x2B, r => Manor.ManorSettingPackets.Crops(r, s));
            c.RegisterEx(0x23, r => Manor.ManorPackets.SeedInfo(r, s));
            c.RegisterEx(0x24, r => Manor.ManorPackets.CropInfo(r, s));
            // These three manor handlers also receive s.ItemName. Because the lambda reads it from
            // the captured session on each call, they get whatever value the session holds when
            // the packet arrives, not its value at registration.
            c.RegisterEx(0x25, r => Manor.ManorPackets.DefaultInfo(r, s, s.ItemName));
            c.RegisterEx(0x78,
                r => Manor.ManorPackets.ProcureDetail(r, s, s.ItemName));
            c.Register(0xEF,
                r => Manor.ManorPackets.SellListProcure(r, s, s.ItemName));
            // World event handlers are spread over plain codes and Ex 0x99 and 0x41. Keep each
            // code registered with the method it is listed under.
            c.Register(0x9E, r => Events.WorldEventPackets.PlaySound(r, s));
            c.Register(0xD3, r => Events.WorldEventPackets.Earthquake(r, s));
            c.Register(0xD6, r => Events.WorldEventPackets.SpecialCamera(r, s));
            c.RegisterEx(0x99, r => Events.WorldEventPackets.StartScene(r, s));
            c.Register(0xD7, r => Events.WorldEventPackets.NormalCamera(r, s));
            c.Register(0xDA, r => Events.WorldEventPackets.Dice(r, s));
            c.Register(0xF1, r => Events.WorldEventPackets.Radar(r, s));
            c.RegisterEx(0x41, r => Events.WorldEventPackets.RedSky(r, s));
            c.Register(0x12, r => Events.WorldEventPackets.SunRise(r, s));
            c.Register(0x13, r => Events.WorldEventPackets.SunSet(r, s));
            // Skill acquisition uses 0x90, 0x91 and 0x94, mapped to List, Info and Done.
            c.Register(0x90, r => Skills.AcquireSkillPackets.List(r, s));
            c.Register(0x91, r => Skills.AcquireSkillPackets.Info(r, s));
            c.Register(0x94, r => Skills.AcquireSkillPackets.Done(r, s));
            // From here on, handlers are registered by feature classes rather than inline. Each
            // class receives the whole session rather than the dispatcher, so it can reach Net and
            // other session members itself.
            Party.PartyExtraPackets.Register(s);
            CommandChannel.CommandChannelPackets.Register(s);
            Clan.ClanExtraPackets.Register(s);
            Friends.PostContactPackets.Register(s);
            Objects.WorldExtraPackets.Register(s);
            Skills.SkillExtraPackets.Register(s);
            LobbyExtraPackets.Register(s);
            Quests.QuestExtraPackets.Register(s);
            Items.ItemExtraPackets.Register(s);
            Status.StatusExtraPackets.Register(s);
            Screen.ScreenPackets.Register(s);
            Vehicles.VehiclePackets.Register(s);
            Events.EventExtraPackets.Register(s);
            // This is the last registration call. RegisterAll returns nothing and takes no further
            // action after it.
            Gm.GmViewPackets.Register(s);
        }
    }
}
