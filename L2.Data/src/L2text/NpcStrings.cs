using System.Collections.Generic;

namespace L2.Data.L2text
{
    /// <summary>
    /// NPC message texts by id from npcstring.tsv in Names.Dir (id, text); $s1, $s2 … are the
    /// arguments, as in Names.SysMsg. An unknown id gives "".
    /// </summary>
    public static class NpcStrings
    {
        public static string Text(int id, IList<string> args)
        {
            var row = Tables.Row("npcstring.tsv", id);
            return row == null ? "" : Tables.Place(Tables.Cell(row, 1), args);
        }
    }
}
