// Stand-in for the game's login and game server: the typed commands that push a message built by
// hand, field by field, to a connected client.
using System.Globalization;
using System.Text;
using L2.Net.Wire;

namespace L2.GameServer;

public sealed partial class StandInServer
{
    public const string CommandHelp =
@"commands:
  list                               connected clients: id, kind, account/character
  send [client] FIELDS...            a plain message; its first field is the opcode, e.g. C 0x4A
  sendex [client] SUB FIELDS...      an Ex message: 0xFE, H SUB, then the fields
  help                               this text
client: an id from list, or all; left out, every game client in the world gets it.
fields, as PacketWriter writes them:
  C n  1 byte      H n  2 bytes     D n  4 bytes     Q n  8 bytes     F x  8-byte double
  S text           UTF-16LE + 2-byte zero; ""quoted text"" may hold spaces, """" is empty
  X hex            raw bytes, e.g. X 0a0b0c or X 0a 0b 0c
numbers are decimal or 0x hex and may be negative.
example: send 2 C 0x4A D 268435456 D 0 S GM D 0 S ""hello there""";

    /// <summary>Runs one typed command and returns what to print.</summary>
    public string Command(string line)
    {
        List<string> t;
        try { t = Tokens(line); }
        catch (FormatException e) { return "error: " + e.Message; }
        if (t.Count == 0) return "";
        string verb = t[0].ToLowerInvariant();
        if (verb == "help") return CommandHelp;
        if (verb == "list")
        {
            var sb = new StringBuilder();
            foreach (var c in Clients()) sb.AppendLine(c.Label);
            return sb.Length == 0 ? "no clients" : sb.ToString().TrimEnd();
        }
        if (verb != "send" && verb != "sendex") return $"unknown command '{t[0]}' (help lists them)";

        int at = 1;
        string target = "";
        // A leading "all" or number names the client; for sendex only when the sub code follows it.
        if (at < t.Count && (t[at].Equals("all", StringComparison.OrdinalIgnoreCase)
                             || IsNumber(t[at]) && (verb == "send" || at + 1 < t.Count && IsNumber(t[at + 1]))))
            target = t[at++];
        byte[] body;
        try
        {
            var w = new PacketWriter();
            if (verb == "sendex")
            {
                if (at >= t.Count) throw new FormatException("sendex needs the sub code");
                w.C(0xFE).H((int)Number(t[at++]));
            }
            Fields(w, t, at);
            body = w.ToArray();
        }
        catch (FormatException e) { return "error: " + e.Message; }
        if (body.Length == 0) return "error: nothing to send";

        lock (_sync)
        {
            var to = new List<Connection>();
            foreach (var c in _clients)
            {
                bool pick = target == "" ? c.Kind == ConnectionKind.Game && c.InWorld
                          : target.Equals("all", StringComparison.OrdinalIgnoreCase) ? c.Kind == ConnectionKind.Game
                          : c.Id.ToString() == target;
                if (pick) to.Add(c);
            }
            if (to.Count == 0) return target == "" ? "error: no client in the world" : $"error: no client {target}";
            foreach (var c in to) c.Send(body);
            return $"sent {Connection.Describe(body)} ({body.Length} bytes) to {to.Count} client(s)";
        }
    }

    /// <summary>Writes letter/value pairs from index at on.</summary>
    static void Fields(PacketWriter w, List<string> t, int at)
    {
        while (at < t.Count)
        {
            string letter = t[at++].ToUpperInvariant();
            if (at >= t.Count) throw new FormatException($"field {letter} has no value");
            string v = t[at++];
            switch (letter)
            {
                case "C": w.C((int)Number(v)); break;
                case "H": w.H((int)Number(v)); break;
                case "D": w.D((int)Number(v)); break;
                case "Q": w.Q(Number(v)); break;
                case "F":
                    if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double f))
                        throw new FormatException($"'{v}' is not a number");
                    w.F(f);
                    break;
                case "S": w.S(v); break;
                case "X":
                    foreach (byte b in HexBytes(v)) w.C(b);
                    // Further hex groups may follow, separated by spaces.
                    while (at < t.Count && t[at].Length % 2 == 0 && IsHex(t[at])) foreach (byte b in HexBytes(t[at++])) w.C(b);
                    break;
                default: throw new FormatException($"unknown field letter '{letter}'");
            }
        }
    }

    static bool IsNumber(string s)
    {
        try { Number(s); return true; }
        catch (FormatException) { return false; }
    }

    static bool IsHex(string s)
    {
        foreach (char ch in s) if (!Uri.IsHexDigit(ch)) return false;
        return s.Length > 0;
    }

    static byte[] HexBytes(string s)
    {
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
        if (s.Length % 2 != 0 || !IsHex(s)) throw new FormatException($"'{s}' is not hex bytes");
        return Convert.FromHexString(s);
    }

    /// <summary>A decimal or 0x hex number, possibly negative.</summary>
    static long Number(string s)
    {
        bool neg = s.StartsWith("-");
        string v = neg ? s.Substring(1) : s;
        long n;
        bool ok = v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(v.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out n)
            : long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n);
        if (!ok) throw new FormatException($"'{s}' is not a number");
        return neg ? -n : n;
    }

    /// <summary>Splits at spaces; "..." keeps spaces and "" inside quotes is a quote character.</summary>
    static List<string> Tokens(string line)
    {
        var list = new List<string>();
        int i = 0;
        while (i < line.Length)
        {
            if (char.IsWhiteSpace(line[i])) { i++; continue; }
            var sb = new StringBuilder();
            if (line[i] == '"')
            {
                i++;
                while (true)
                {
                    if (i >= line.Length) throw new FormatException("a quote is not closed");
                    if (line[i] == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(line[i++]);
                }
            }
            else
                while (i < line.Length && !char.IsWhiteSpace(line[i])) sb.Append(line[i++]);
            list.Add(sb.ToString());
        }
        return list;
    }
}
