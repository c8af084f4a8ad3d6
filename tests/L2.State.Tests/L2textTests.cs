/*
 * These tests cover the text tables read from the folder in Names.Dir. Each test writes
 * tab-separated files into its own temp folder and points Names.Dir at it. Names.Dir is static
 * shared state, so the collection runs without parallelism, and Dispose sets it back to null
 * before deleting the folder.
 */
using System;
using System.IO;
using L2.Data.L2text;
using Xunit;

namespace L2.State.Tests
{
    /// <summary>
    /// SessionTests joins this collection as well, because it also sets Names.Dir.
    /// </summary>
    [CollectionDefinition("Names.Dir", DisableParallelization = true)]
    public class NamesDirCollection { }

    [Collection("Names.Dir")]
    public class L2textTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "l2b-" + Guid.NewGuid().ToString("N"));

        public L2textTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            Names.Dir = null;
            Directory.Delete(_dir, true);
        }

        void Table(string file, string text) => File.WriteAllText(Path.Combine(_dir, file), text);

        [Fact]
        public void UnknownIdsAndMissingFiles_GiveEmptyValues()
        {
            // With no file for a table, the getters give empty values: "" for text, -1 for
            // SkillOper, null for single rows and an empty list for ActionsOf.
            Names.Dir = _dir;                                 // no table files at all
            Assert.Equal("", Names.Npc(1));
            Assert.Equal("", Names.SysMsg(1, new[] { "a" }));
            Assert.Equal("", NpcStrings.Text(1, null));
            Assert.Equal(-1, Names.SkillOper(1));
            Assert.Null(Names.SkillTipLines(1, 1));
            Assert.Null(Names.Action(1));
            Assert.Empty(Names.ActionsOf(1));
            Assert.Null(Recipes.Get(1));
            Assert.Null(Hennas.Get(1));
            // Item still answers "" when Dir is null.
            Names.Dir = null;
            Assert.Equal("", Names.Item(1));
        }

        [Fact]
        public void Arguments_ArePlacedByNumber_MissingOnesAreEmpty()
        {
            // Row 1 traced: $s2 gives 乙 and $s1 gives 甲. $s10 takes the tenth argument, 十, not $s1
            // followed by 0. A literal \n becomes a newline. In row 2, $s3 is past the one
            // argument and gives "", while $sx stays as written.
            Table("sysmsg.tsv", "1\t$s2 给了 $s1 $s10 个\\n完\n2\t$s1、$s3、$sx\n");
            Table("npcstring.tsv", "9\t$s1 来了\n");
            Names.Dir = _dir;
            var a = new[] { "甲", "乙", "", "", "", "", "", "", "", "十" };
            Assert.Equal("乙 给了 甲 十 个\n完", Names.SysMsg(1, a));
            Assert.Equal("甲、、$sx", Names.SysMsg(2, new[] { "甲" }));
            // With null arguments, $s1 becomes "".
            Assert.Equal(" 来了", NpcStrings.Text(9, null));
        }

        [Fact]
        public void Rows_ReadTheirColumns_AndADirChangeReloads()
        {
            // A line starting with # is read as a header, not as a row.
            Table("npcname.tsv", "#id\tname\ttitle\n20001\t守卫\t城门\n");
            // Tips are keyed by skill id and level, and every column after those two is one line
            // of the tip.
            Table("skilltip.tsv", "3\t1\t一级\n3\t2\t二级\t第二行\n");
            Table("actionname.tsv", "5\t1\t坐下\ticon.sit\n6\t4\t攻击\ticon.atk\t16\n7\t1\t跑\ticon.run\n");
            Table("recipe.tsv", "1\t57\t2\t1666\t70\t30\t1864\t10\t1869\t5\n");
            Names.Dir = _dir;
            Assert.Equal(("守卫", "城门"), (Names.Npc(20001), Names.NpcTitle(20001)));
            Assert.Equal(new[] { "二级", "第二行" }, Names.SkillTipLines(3, 2));
            // ActionsOf(1) picks the rows whose second column is 1, which are ids 5 and 7 but not
            // 6.
            Assert.Equal(new[] { 5, 7 }, System.Linq.Enumerable.Select(Names.ActionsOf(1), x => x.Id));
            var act = Names.Action(6);
            Assert.Equal(("攻击", "icon.atk", 16), (act.Name, act.Icon, act.Action));
            var r = Recipes.Get(1);
            // Recipe row: id, product, count, book item, rate and MP cost, then item and count
            // pairs (1864×10 and 1869×5), giving two materials.
            Assert.Equal((57, 2L, 1666, 70, 30, 2), (r.Product, r.Count, r.BookItem, r.Rate, r.MpCost, r.Mats.Count));
            Assert.Equal((1869, 5L), (r.Mats[1].Item, r.Mats[1].Count));

            string other = Path.Combine(_dir, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "npcname.tsv"), "20001\t卫兵\n");
            // Changing Dir reloads the tables, and a row without a title column gives "".
            Names.Dir = other;
            Assert.Equal(("卫兵", ""), (Names.Npc(20001), Names.NpcTitle(20001)));
        }
    }
}
