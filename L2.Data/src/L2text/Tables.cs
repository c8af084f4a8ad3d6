using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace L2.Data.L2text
{
    /// <summary>
    /// The name tables under Names.Dir: one UTF-8, tab-separated file per table, one row per line,
    /// the id in the first column. Empty lines, lines starting with '#' and lines whose first column
    /// is not a number are skipped; a later row with the same id wins. In text cells "\n" stands for
    /// a line break, "\t" for a tab and "\\" for a backslash. A missing file is an empty table.
    /// Files are read on first use and read again after Names.Dir changes; safe from any thread.
    /// </summary>
    internal static class Tables
    {
        static readonly object _lock = new object();
        static readonly Dictionary<string, Table> _cache = new Dictionary<string, Table>();
        static string _dir;

        internal static string Dir
        {
            get { lock (_lock) return _dir; }
            set { lock (_lock) { if (_dir != value) { _dir = value; _cache.Clear(); } } }
        }

        /// <summary>The cells of row id (id first), or null.</summary>
        internal static string[] Row(string file, int id)
        {
            return Get(file).ById.TryGetValue(id, out var row) ? row : null;
        }

        /// <summary>Every row of a table in file order.</summary>
        internal static List<string[]> Rows(string file)
        {
            var t = Get(file);
            var rows = new List<string[]>(t.Order.Count);
            foreach (int id in t.Order) rows.Add(t.ById[id]);
            return rows;
        }

        /// <summary>The row whose first two columns are id and key (e.g. skill id and level), or null.</summary>
        internal static string[] Row(string file, int id, int key) =>
            Get(file).ByPair.TryGetValue((id, key), out var row) ? row : null;

        sealed class Table
        {
            public readonly Dictionary<int, string[]> ById = new Dictionary<int, string[]>();
            public readonly List<int> Order = new List<int>();
            public readonly Dictionary<(int, int), string[]> ByPair = new Dictionary<(int, int), string[]>();
        }

        static Table Get(string file)
        {
            lock (_lock)
            {
                if (!_cache.TryGetValue(file, out var t)) _cache[file] = t = Load(file);
                return t;
            }
        }

        internal static string Cell(string[] row, int i) => row != null && i < row.Length ? row[i] : "";

        internal static int Int(string[] row, int i, int none) => int.TryParse(Cell(row, i), out int v) ? v : none;

        internal static long Long(string[] row, int i, long none) => long.TryParse(Cell(row, i), out long v) ? v : none;

        static Table Load(string file)
        {
            var t = new Table();
            if (string.IsNullOrEmpty(_dir)) return t;
            string p = Path.Combine(_dir, file);
            if (!File.Exists(p)) return t;
            try
            {
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] cells = line.TrimEnd('\r').Split('\t');
                    if (!int.TryParse(cells[0], out int id)) continue;
                    for (int i = 1; i < cells.Length; i++) cells[i] = Unescape(cells[i]);
                    if (!t.ById.ContainsKey(id)) t.Order.Add(id);
                    t.ById[id] = cells;
                    if (cells.Length > 1 && int.TryParse(cells[1], out int key)) t.ByPair[(id, key)] = cells;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return t;
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 'n') { b.Append('\n'); i++; continue; }
                    if (n == 't') { b.Append('\t'); i++; continue; }
                    if (n == '\\') { b.Append('\\'); i++; continue; }
                }
                b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Places message arguments: $s1, $s2 … are replaced by args[0], args[1] …; a number with no
        /// argument (or null args) gives "". Any other text is kept as written.
        /// </summary>
        internal static string Place(string text, IList<string> args)
        {
            if (text.IndexOf("$s", StringComparison.Ordinal) < 0) return text;
            var b = new StringBuilder(text.Length + 16);
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '$' && i + 2 < text.Length && text[i + 1] == 's' && char.IsDigit(text[i + 2]))
                {
                    int j = i + 2, n = 0;
                    while (j < text.Length && char.IsDigit(text[j])) n = n * 10 + (text[j++] - '0');
                    if (args != null && n >= 1 && n <= args.Count) b.Append(args[n - 1]);
                    i = j;
                    continue;
                }
                b.Append(text[i++]);
            }
            return b.ToString();
        }
    }
}
