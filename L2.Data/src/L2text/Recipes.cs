using System.Collections.Generic;

namespace L2.Data.L2text
{
    /// <summary>
    /// Recipes by recipe id from recipe.tsv in Names.Dir: id, product item, product count, recipe
    /// book item, success rate (%), MP cost, then one material per two cells: item, count.
    /// An unknown id gives null.
    /// </summary>
    public static class Recipes
    {
        public sealed class Mat
        {
            public int Item;
            public long Count;
        }

        public sealed class Row
        {
            public int Product;
            public long Count;
            public int BookItem;
            public int Rate;
            public int MpCost;
            public readonly List<Mat> Mats = new List<Mat>();
        }

        public static Row Get(int recipeId)
        {
            var cells = Tables.Row("recipe.tsv", recipeId);
            if (cells == null) return null;
            var row = new Row
            {
                Product = Tables.Int(cells, 1, 0),
                Count = Tables.Long(cells, 2, 0),
                BookItem = Tables.Int(cells, 3, 0),
                Rate = Tables.Int(cells, 4, 0),
                MpCost = Tables.Int(cells, 5, 0),
            };
            for (int i = 6; i + 1 < cells.Length; i += 2)
                row.Mats.Add(new Mat { Item = Tables.Int(cells, i, 0), Count = Tables.Long(cells, i + 1, 0) });
            return row;
        }
    }
}
