/*
 * Reads the three recipe shop packets into RecipeShopState. Manage fills the owner's book and
 * listed recipes and fires the manage events. Sell fills the maker's offers shown to a buyer and
 * resets the detail view. Info updates the viewed recipe, the maker's MP and the last result.
 * Lists are cleared before refilling, so every packet is a full snapshot.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Recipe
{
    /// <summary>
    /// ★ 配方商店下行：
    /// <list type="bullet">
    /// <item>Manage：playerId + adena（4 字节无符号）+ common + 配方书（recipeId + 标志）× n + 上架（recipeId + 标志 + cost）× m</item>
    /// <item>Sell：playerId + curMp + maxMp + adena（8 字节）+ （recipeId + 标志 + cost）× n</item>
    /// <item>Info：playerId + recipeId + curMp + maxMp + 结果</item>
    /// </list>
    /// </summary>
    internal static class RecipeShopPackets
    {
        /// <summary>RecipeShopManageList：开店时店主自己的配方书与已上架的配方。</summary>
        public static void Manage(PacketReader r, GameSession s)
        {
            RecipeShopState rs = s.RecipeShop;
            rs.MyId = r.ReadD();                 // 店主自己的对象 id
            // The uint cast keeps the 4-byte value unsigned when widened into the long field:
            // 0xFFFFFFFF gives 4294967295, not -1.
            rs.MyAdena = (uint)r.ReadD();        // 金币（4 字节无符号）
            rs.Common = r.ReadD() != 0;          // 是否普通制作
            int n = r.ReadD();
            rs.Book.Clear();
            for (int i = 0; i < n; i++)
            {
                rs.Book.Add(r.ReadD());          // 顺序和客户端下拉一致
                // The flag after each book recipe id is read and discarded.
                r.ReadD();
            }
            int m = r.ReadD();
            rs.Listed.Clear();
            for (int i = 0; i < m; i++)
            {
                int rid = r.ReadD(); r.ReadD();
                // Each listed entry is a recipe id, a discarded flag, then an 8-byte cost.
                rs.Listed.Add(new ShopRecipe { RecipeId = rid, Cost = r.ReadQ() });
            }
            rs.RaiseManage();
        }

        /// <summary>RecipeShopSellList：点开店家时看到的配方与标价。</summary>
        public static void Sell(PacketReader r, GameSession s)
        {
            RecipeShopState rs = s.RecipeShop;
            rs.MakerId = r.ReadD();
            rs.MakerMp = r.ReadD();
            rs.MakerMaxMp = r.ReadD();
            // Unlike Manage, the adena here is a full 8-byte value.
            rs.BuyerAdena = r.ReadQ();
            int n = r.ReadD();
            rs.Offers.Clear();
            for (int i = 0; i < n; i++)
            {
                int rid = r.ReadD(); r.ReadD();
                rs.Offers.Add(new ShopRecipe { RecipeId = rid, Cost = r.ReadQ() });
            }
            // Entering a shop clears the detail and sets LastResult to -1, so nothing from an
            // earlier shop shows.
            rs.InfoRecipe = 0;                   // 进门先清掉详情
            rs.LastResult = -1;
            rs.RaiseShop();
        }

        /// <summary>RecipeShopItemInfo：查看配方 / 制作之后的回包，不带配方名。</summary>
        public static void Info(PacketReader r, GameSession s)
        {
            RecipeShopState rs = s.RecipeShop;
            rs.MakerId = r.ReadD();
            rs.InfoRecipe = r.ReadD();
            rs.MakerMp = r.ReadD();
            rs.MakerMaxMp = r.ReadD();
            rs.LastResult = r.ReadD();
            // Info fires only Changed; it neither bumps ShopSerial nor fires ShopOpened.
            rs.Raise();
        }
    }
}
