/*
 * Updates RecipeState from the recipe book list and the item make info packets. The book packet
 * replaces the book and marks it open; the make info packet sets the recipe in view and, only if a
 * make request was pending, records its outcome.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Recipe
{
    /// <summary>
    /// ★ RecipeBookItemList + RecipeItemMakeInfo：都是整数字段，没有字符串。
    /// </summary>
    internal static class RecipeBookItemList
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            RecipeState rs = s.Recipe;
            // 0 on the wire means dwarven, matching the value RecipeRequests.OpenBook sends.
            rs.Dwarven = r.ReadD() == 0;     // writeD(_isDwarvenRecipe ? 0 : 1)
            rs.MaxMp = r.ReadD();
            int n = r.ReadD();
            rs.Book.Clear();
            for (int i = 0; i < n && r.Remaining >= 8; i++)
            {
                rs.Book.Add(r.ReadD());      // recipeId
                r.ReadD();                   // isCommon 标志
            }
            bool wasOpen = rs.Open;
            rs.Open = true;
            // A recipe in view that is missing from the new book is dropped from the detail view.
            if (rs.Current != 0 && !rs.Book.Contains(rs.Current)) rs.Current = 0;
            rs.Raise();
            // Opened fires only on the change from closed to open; RecipeRequests.Close resets
            // Open, so the next list fires it again.
            if (!wasOpen) rs.RaiseOpened();
        }
    }

    internal static class RecipeItemMakeInfo
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            RecipeState rs = s.Recipe;
            rs.Current = r.ReadD();
            rs.Dwarven = r.ReadD() == 0;
            rs.CurMp = r.ReadD();
            rs.MaxMp = r.ReadD();
            int success = r.ReadD();
            // Make info also arrives when merely viewing a recipe, so the result is taken only
            // while Waiting is set.
            if (rs.Waiting)
            {
                // Wire 0 is stored as 0 and any other value as 1; Waiting is cleared so
                // RecipeRequests.Make can send again.
                rs.LastResult = success == 0 ? 0 : 1;
                rs.Waiting = false;
            }
            rs.Open = true;
            rs.Raise();
        }
    }
}
