// Stand-in for the game's login and game server: one client connection and its framing
// (2-byte little-endian length counting itself, then the body, opcode first).
using System.Net.Sockets;

namespace L2.GameServer;

public enum ConnectionKind { Login, Game }

public sealed class Connection
{
    readonly TcpClient _tcp;
    readonly NetworkStream _stream;
    readonly object _sendLock = new object();
    readonly Action<string> _log;

    public readonly int Id;
    public readonly ConnectionKind Kind;

    /// <summary>The account once logged in (login) or once the handshake passed (game).</summary>
    public AccountData Account;
    /// <summary>Game connections: the server id of the ticket, the selected character, in the world or not.</summary>
    public int ServerId;
    public CharacterData Character;
    public bool InWorld;

    public Connection(int id, ConnectionKind kind, TcpClient tcp, Action<string> log)
    {
        Id = id;
        Kind = kind;
        _tcp = tcp;
        _tcp.NoDelay = true;
        _stream = tcp.GetStream();
        _log = log;
    }

    /// <summary>Who this is, for the console: id, kind, account and character.</summary>
    public string Label =>
        $"#{Id} {Kind.ToString().ToLowerInvariant()}"
        + (Account != null ? " " + Account.Name : "")
        + (Character != null ? "/" + Character.Name : "")
        + (InWorld ? " (in world)" : "");

    /// <summary>Reads one message body; null when the client has closed the connection.</summary>
    public async Task<byte[]> ReadAsync(CancellationToken ct)
    {
        var head = new byte[2];
        if (!await FillAsync(head, ct)) return null;
        int len = head[0] | head[1] << 8;
        if (len < 3) throw new IOException($"bad message length {len}");
        var body = new byte[len - 2];
        if (!await FillAsync(body, ct)) return null;
        return body;
    }

    async Task<bool> FillAsync(byte[] buf, CancellationToken ct)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = await _stream.ReadAsync(buf.AsMemory(got), ct);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    /// <summary>Writes one message: the length, then the body. A closed connection drops it.</summary>
    public void Send(byte[] body)
    {
        int len = body.Length + 2;
        if (len > 0xFFFF) throw new ArgumentException($"message of {body.Length} bytes is too long");
        var frame = new byte[len];
        frame[0] = (byte)len;
        frame[1] = (byte)(len >> 8);
        Buffer.BlockCopy(body, 0, frame, 2, body.Length);
        lock (_sendLock)
        {
            try { _stream.Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                _log($"{Label}: send failed ({e.Message})");
                return;
            }
        }
        _log($"{Label} -> {Describe(body)} ({body.Length} bytes)");
    }

    public void Close()
    {
        try { _tcp.Close(); } catch (Exception) { }
    }

    /// <summary>The opcode of a message, with the Ex sub code for 0xFE (server) or 0xD0 (client game requests).</summary>
    public static string Describe(byte[] body, int exPrefix = 0xFE)
    {
        if (body.Length == 0) return "(empty)";
        if (body[0] == exPrefix && body.Length >= 3)
            return $"0x{body[0]:X2}:0x{body[1] | body[2] << 8:X4}";
        return $"0x{body[0]:X2}";
    }
}
