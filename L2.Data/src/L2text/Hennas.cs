namespace L2.Data.L2text
{
    /// <summary>
    /// Hennas by henna id from henna.tsv in Names.Dir: id, name, icon (a UI texture name), stat text.
    /// An unknown id gives null.
    /// </summary>
    public static class Hennas
    {
        public sealed class Row
        {
            public string Name;
            public string Icon;
            public string Add;
        }

        public static Row Get(int hennaId)
        {
            var cells = Tables.Row("henna.tsv", hennaId);
            return cells == null ? null : new Row { Name = Tables.Cell(cells, 1), Icon = Tables.Cell(cells, 2), Add = Tables.Cell(cells, 3) };
        }
    }
}
