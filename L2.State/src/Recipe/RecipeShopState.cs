/*
 * Holds recipe shop state and sends the shop, recipe book and crafting requests. RecipeShopPackets
 * fill RecipeShopState, RecipeShopRequests sends the shop actions, and RecipeRequests drives
 * RecipeState. Info, Make and both Back methods change local state and raise Changed before
 * sending, so the UI shows the pending step before any reply.
 */
using System;
using System.Collections.Generic;

namespace L2.State.Recipe
{
    /// <summary>店里挂着的一张配方（id + 标价）。</summary>
    public sealed class ShopRecipe
    {
        public int RecipeId;
        public long Cost;
    }

    /// <summary>
    /// 配方商店。
    /// <para>服务端：RecipeShopManageList / RecipeShopSellList / RecipeShopItemInfo。</para>
    /// </summary>
    public sealed class RecipeShopState
    {
        // ---------- 开店（/mf）----------
        /// <summary>开店时带上来的配方书里的配方 id（顺序就是客户端下拉的序号）。</summary>
        public readonly List<int> Book = new();
        public int MyId;
        /// <summary>
        /// Manage fills this from an unsigned 4-byte value.
        /// </summary>
        public long MyAdena;
        public bool Common;

        /// <summary>列进商店里的配方（带标价）。</summary>
        public readonly List<ShopRecipe> Listed = new();

        /// <summary>开店了：RecipeShopManageList。</summary>
        public event Action ManageOpened;
        /// <summary>
        /// Rises by one on every RaiseManage, so a UI can tell a fresh manage list from the
        /// previous one even when the contents match.
        /// </summary>
        public int ManageSerial;

        // ---------- 订单（点店家）----------
        public int MakerId;
        public int MakerMp;
        public int MakerMaxMp;
        /// <summary>买家身上的金币。</summary>
        public long BuyerAdena;

        public readonly List<ShopRecipe> Offers = new();

        /// <summary>点开了店家：RecipeShopSellList。</summary>
        public event Action ShopOpened;
        /// <summary>
        /// Rises by one on every RaiseShop, in the same way as ManageSerial.
        /// </summary>
        public int ShopSerial;

        // ---------- 单张配方详情 ----------
        /// <summary>当前看的那张（0 = 没在看详情）——RecipeShopItemInfo 带回来的 recipeId。</summary>
        public int InfoRecipe;
        /// <summary>RecipeShopItemInfo 带回的结果；-1 = 还没有。</summary>
        public int LastResult = -1;

        /// <summary>状态变了（Manage / Sell / Info）──UI 据此刷新。</summary>
        public event Action Changed;

        /// <summary>
        /// The serial is bumped before the events fire, so handlers of both events see the new
        /// value.
        /// </summary>
        internal void RaiseManage() { ManageSerial++; ManageOpened?.Invoke(); Changed?.Invoke(); }
        internal void RaiseShop()   { ShopSerial++;   ShopOpened?.Invoke();   Changed?.Invoke(); }
        /// <summary>
        /// Fires only Changed and leaves both serials alone.
        /// </summary>
        internal void Raise() => Changed?.Invoke();
    }

    /// <summary>
    /// ★ 配方商店上行（单字节 opcode）：
    ///   设置招牌        186  [message S]
    ///   上架            187  [count]([recipeId][cost Q]) × count
    ///   关店            188
    ///   查看配方        190  [playerId][recipeId]
    ///   下单制作        191  [playerId][recipeId][cost Q]
    ///   返回订单列表    192  （<see cref="Back"/>）
    /// </summary>
    public static class RecipeShopRequests
    {
        /// <summary>开店动作 id：矮人制作 / 普通制作。</summary>
        public const int DwarvenAction = 37, CommonAction = 51;

        /// <summary>proto 186：开店时往招牌上填的那句话。</summary>
        public static void SetMessage(GameSession s, string msg)
            => s.Net.Send(new L2.Net.Wire.PacketWriter().C(186).S(msg ?? "").ToArray());

        /// <summary>proto 187：开店——先发招牌，再发上架的配方和标价。</summary>
        public static void Start(GameSession s, string msg, IList<ShopRecipe> list)
        {
            // The sign message always goes first as its own packet, then the listing packet.
            SetMessage(s, msg);
            // The count comes from list.Count and each entry writes a recipe id and an 8-byte
            // cost; an empty list sends a count of 0.
            var w = new L2.Net.Wire.PacketWriter().C(187).D(list.Count);
            foreach (var it in list) w.D(it.RecipeId).Q(it.Cost);
            s.Net.Send(w.ToArray());
        }

        /// <summary>proto 188：关店。</summary>
        public static void Quit(GameSession s)
            => s.Net.Send(new byte[] { 0xBC }); // proto 188

        public static void Look(GameSession s, int maker, int recipe)
            => s.Net.Send(new L2.Net.Wire.PacketWriter().C(190).D(maker).D(recipe).ToArray());

        /// <summary>
        /// The cost goes out as an 8-byte value after the maker and recipe ids.
        /// </summary>
        public static void Make(GameSession s, int maker, int recipe, long cost)
            => s.Net.Send(new L2.Net.Wire.PacketWriter().C(191).D(maker).D(recipe).Q(cost).ToArray());

        /// <summary>回到订单列表，顺手把详情藏掉。</summary>
        public static void Back(GameSession s)
        {
            // The detail is hidden locally before the request is sent.
            s.RecipeShop.InfoRecipe = 0;
            s.RecipeShop.Raise();
            s.Net.Send(new byte[] { 0xC0 }); // proto 192
        }
    }

    /// <summary>
    /// ★ 配方书 / 制作 上行（单字节 opcode + 一个 D）。
    /// </summary>
    public static class RecipeRequests
    {
        /// <summary>矮人制作 / 普通制作 对应的 id。</summary>
        public const int DwarvenCraft = 172;
        public const int CommonCraft = 1320;

        /// <summary>
        /// Every book and crafting request is one opcode byte followed by one 4-byte value.
        /// </summary>
        private static void One(GameSession s, int op, int v)
            => s.Net.Send(new L2.Net.Wire.PacketWriter().C(op).D(v).ToArray());

        /// <summary>打开配方书：0 = 矮人，1 = 普通。</summary>
        public static void OpenBook(GameSession s, bool dwarven)
            => One(s, 181, dwarven ? 0 : 1);

        /// <summary>查看某张配方的详情。</summary>
        public static void Info(GameSession s, int id)
        {
            // Setting Current and clearing LastResult before the request lets the detail open at
            // once without a result left from an earlier recipe.
            s.Recipe.Current = id;
            s.Recipe.LastResult = -1;
            s.Recipe.Raise();
            One(s, 183, id);
        }

        /// <summary>制作当前查看的配方；请求在途时不重复发。</summary>
        public static void Make(GameSession s)
        {
            var r = s.Recipe;
            // Nothing is sent with no recipe in view or while a make request is pending; Waiting
            // stays set until RecipeItemMakeInfo arrives.
            if (r.Current == 0 || r.Waiting) return;
            r.Waiting = true;
            r.Raise();
            One(s, 184, r.Current);
        }

        /// <summary>从配方书里删掉一张配方。</summary>
        public static void Delete(GameSession s, int id)
            => One(s, 182, id);

        /// <summary>从详情返回配方列表。</summary>
        public static void Back(GameSession s) { s.Recipe.Current = 0; s.Recipe.LastResult = -1; s.Recipe.Raise(); }

        /// <summary>关掉配方书。</summary>
        public static void Close(GameSession s) { s.Recipe.Open = false; s.Recipe.Current = 0; s.Recipe.Raise(); }
    }
}
