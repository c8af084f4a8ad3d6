using System.Collections.Generic;

namespace L2.Data.L2text
{
    /// <summary>
    /// Names by id from the tables in Dir (ClientData/system). An unknown id gives "" (a null row for
    /// Action, null for SkillTipLines, -1 for SkillOper, 0 for the other numbers); nothing throws.
    /// Files (UTF-8, tab-separated, see Tables):
    ///   sysmsg.tsv      id, text ($s1, $s2 … are the message arguments)
    ///   npcname.tsv     id, name, title
    ///   itemname.tsv    id, name, base name, grade
    ///   skillname.tsv   id, name, icon, magic (1 magic, 3 song/dance, 0 physical), oper (1 attack)
    ///   skilltip.tsv    id, level, then one tooltip line per cell
    ///   classname.tsv   id, name
    ///   questname.tsv   id, name, tab
    ///   actionname.tsv  id, group (1-3 actions, 4/5 pet sets), name, icon, action id (empty = id)
    /// </summary>
    public static class Names
    {
        /// <summary>The folder of the tables; setting another folder reads them again.</summary>
        public static string Dir
        {
            get => Tables.Dir;
            set => Tables.Dir = value;
        }

        public sealed class ActionInfo
        {
            public int Id;
            public string Name;
            public string Icon;
            /// <summary>The action id sent to the server.</summary>
            public int Action;
        }

        public static string SysMsg(int id, IList<string> args)
        {
            var row = Tables.Row("sysmsg.tsv", id);
            return row == null ? "" : Tables.Place(Tables.Cell(row, 1), args);
        }

        public static string Npc(int id) => Tables.Cell(Tables.Row("npcname.tsv", id), 1);

        public static string NpcTitle(int id) => Tables.Cell(Tables.Row("npcname.tsv", id), 2);

        public static string Item(int id) => Tables.Cell(Tables.Row("itemname.tsv", id), 1);

        public static string ItemBase(int id) => Tables.Cell(Tables.Row("itemname.tsv", id), 2);

        public static string ItemGrade(int id) => Tables.Cell(Tables.Row("itemname.tsv", id), 3);

        public static string Skill(int id) => Tables.Cell(Tables.Row("skillname.tsv", id), 1);

        public static string SkillIcon(int id) => Tables.Cell(Tables.Row("skillname.tsv", id), 2);

        public static int SkillMagic(int id) => Tables.Int(Tables.Row("skillname.tsv", id), 3, 0);

        public static int SkillOper(int id) => Tables.Int(Tables.Row("skillname.tsv", id), 4, -1);

        public static string[] SkillTipLines(int id, int lv)
        {
            var row = Tables.Row("skilltip.tsv", id, lv);
            return row == null ? null : row[2..];
        }

        public static string Class(int id) => Tables.Cell(Tables.Row("classname.tsv", id), 1);

        public static string Quest(int id) => Tables.Cell(Tables.Row("questname.tsv", id), 1);

        public static int QuestTab(int id) => Tables.Int(Tables.Row("questname.tsv", id), 2, 0);

        public static ActionInfo Action(int id)
        {
            var row = Tables.Row("actionname.tsv", id);
            return row == null ? null : ToAction(row);
        }

        public static IEnumerable<ActionInfo> ActionsOf(int group)
        {
            var list = new List<ActionInfo>();
            foreach (var row in Tables.Rows("actionname.tsv"))
                if (Tables.Int(row, 1, 0) == group) list.Add(ToAction(row));
            return list;
        }

        static ActionInfo ToAction(string[] row)
        {
            int id = Tables.Int(row, 0, 0);
            return new ActionInfo { Id = id, Name = Tables.Cell(row, 2), Icon = Tables.Cell(row, 3), Action = Tables.Int(row, 4, id) };
        }
    }
}
