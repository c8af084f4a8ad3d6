using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace L2.Data.Common
{
    /// <summary>
    /// 小型 JSON 读取器。物件 → Dictionary&lt;string, object&gt;，阵列 → List&lt;object&gt;，
    /// 字串 → string，数字一律 → double，true/false → bool，null → null。
    /// 没有共享状态：模型载入的工作线程可以同时呼叫。
    /// </summary>
    public static class MiniJson
    {
        /// <summary>Parses one JSON value. Malformed text throws FormatException; callers catch.</summary>
        public static object Parse(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            var p = new Parser(json);
            p.Space();
            object v = p.Value();
            p.Space();
            // Anything but blanks after the value is rejected: for "1 2", Num stops at 1, Space
            // moves to 2, and 2 is not the length 3.
            if (p.Pos != json.Length) throw p.Fail("多余的字元");
            return v;
        }

        /// <summary>o[key] as an object, or null. Null-safe: O(O(m, "extras"), "uv_anim") works.</summary>
        public static Dictionary<string, object> O(object o, string key) => Get(o, key) as Dictionary<string, object>;

        /// <summary>o[key] as an array, or null.</summary>
        public static List<object> A(object o, string key) => Get(o, key) as List<object>;

        /// <summary>o[key] as a string, or null.</summary>
        public static string S(object o, string key) => Get(o, key) as string;

        /// <summary>o[key] as an int (the number truncated), or def when absent or not a number.</summary>
        public static int I(object o, string key, int def = -1) => Get(o, key) is double d ? (int)d : def;

        /// <summary>
        /// Gives null when o is not a dictionary (null, a list, a scalar), when key is null or when
        /// the key is absent, which is what lets the helpers chain.
        /// </summary>
        static object Get(object o, string key)
            => o is Dictionary<string, object> d && key != null && d.TryGetValue(key, out var v) ? v : null;

        sealed class Parser
        {
            readonly string _s;
            /// <summary>
            /// The single cursor shared by all parsing methods; each one leaves it just past what
            /// it consumed.
            /// </summary>
            public int Pos;
            public Parser(string s) { _s = s; }

            /// <summary>
            /// The position in the message is Pos when the failure is built, a zero-based character
            /// index.
            /// </summary>
            public FormatException Fail(string what) => new FormatException("JSON 第 " + Pos + " 字：" + what);

            public void Space()
            {
                // The BOM counts as blank, so text decoded from raw bytes parses like text from ReadAllText.
                while (Pos < _s.Length && (_s[Pos] == ' ' || _s[Pos] == '\t' || _s[Pos] == '\n' || _s[Pos] == '\r' || _s[Pos] == '\uFEFF')) Pos++;
            }

            public object Value()
            {
                if (Pos >= _s.Length) throw Fail("意外结尾");
                char c = _s[Pos];
                switch (c)
                {
                    case '{': return Obj();
                    case '[': return Arr();
                    case '"': return Str();
                    // Word compares the full literal, so "tru" fails; "trueX" passes here and
                    // fails later, at the following separator check or at the end check in Parse.
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        // Only '-' or a digit starts a number, so "+1" and ".5" are rejected here.
                        if (c == '-' || (c >= '0' && c <= '9')) return Num();
                        throw Fail("不认得的字元 '" + c + "'");
                }
            }

            void Word(string w)
            {
                if (string.CompareOrdinal(_s, Pos, w, 0, w.Length) != 0) throw Fail("应为 " + w);
                Pos += w.Length;
            }

            Dictionary<string, object> Obj()
            {
                var d = new Dictionary<string, object>();
                // Steps over the '{'; Arr does the same for '['.
                Pos++;
                Space();
                // Only an immediate '}' makes an empty object; after a comma a key is required, so
                // "{\"a\":1,}" fails with a key-expected error.
                if (Pos < _s.Length && _s[Pos] == '}') { Pos++; return d; }
                while (true)
                {
                    Space();
                    if (Pos >= _s.Length || _s[Pos] != '"') throw Fail("应为键名");
                    string k = Str();
                    Space();
                    if (Pos >= _s.Length || _s[Pos] != ':') throw Fail("应为 ':'");
                    Pos++;
                    Space();
                    d[k] = Value();     // 重复的键：后者为准
                    Space();
                    if (Pos >= _s.Length) throw Fail("物件没有结尾");
                    if (_s[Pos] == ',') { Pos++; continue; }
                    if (_s[Pos] == '}') { Pos++; return d; }
                    throw Fail("应为 ',' 或 '}'");
                }
            }

            List<object> Arr()
            {
                var a = new List<object>();
                Pos++;
                Space();
                // After a comma Value must find an element, so "[1,]" fails on ']'.
                if (Pos < _s.Length && _s[Pos] == ']') { Pos++; return a; }
                while (true)
                {
                    Space();
                    a.Add(Value());
                    Space();
                    if (Pos >= _s.Length) throw Fail("阵列没有结尾");
                    if (_s[Pos] == ',') { Pos++; continue; }
                    if (_s[Pos] == ']') { Pos++; return a; }
                    throw Fail("应为 ',' 或 ']'");
                }
            }

            string Str()
            {
                Pos++;  // 开头的引号
                StringBuilder sb = null;
                // run marks the start of the current stretch without escapes, so a string with no
                // backslash comes back from one Substring and no StringBuilder.
                int run = Pos;
                while (true)
                {
                    if (Pos >= _s.Length) throw Fail("字串没有结尾");
                    char c = _s[Pos];
                    if (c == '"')
                    {
                        string tail = _s.Substring(run, Pos - run);
                        Pos++;
                        return sb == null ? tail : sb.Append(tail).ToString();
                    }
                    // Every other character, including a raw line break, is taken as it stands.
                    if (c != '\\') { Pos++; continue; }
                    sb ??= new StringBuilder();
                    // The pending stretch is copied before the escape is decoded, which keeps the
                    // output in order.
                    sb.Append(_s, run, Pos - run);
                    if (Pos + 1 >= _s.Length) throw Fail("字串没有结尾");
                    char e = _s[Pos + 1];
                    Pos += 2;
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // \uD83D\uDE00 style pairs come out right because each half is appended as it is.
                            if (Pos + 4 > _s.Length || !int.TryParse(_s.AsSpan(Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u))
                                throw Fail("坏的 \\u 转义");
                            // Four hex digits always fit in a char: "00e9" gives 233, which is
                            // 'é'.
                            sb.Append((char)u);
                            Pos += 4;
                            break;
                        default: throw Fail("坏的转义 \\" + e);
                    }
                    run = Pos;
                }
            }

            double Num()
            {
                int start = Pos;
                if (_s[Pos] == '-') Pos++;
                while (Pos < _s.Length)
                {
                    char c = _s[Pos];
                    // Characters are taken greedily and double.TryParse decides: "1.5e3" gives
                    // 1500, while "1-2" is consumed as a whole and then fails.
                    if ((c >= '0' && c <= '9') || c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-') Pos++;
                    else break;
                }
                if (!double.TryParse(_s.AsSpan(start, Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                { Pos = start; throw Fail("坏的数字"); }
                return d;
            }
        }
    }
}
