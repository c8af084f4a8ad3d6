using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using L2.Net.Wire;

namespace L2.Net.Login
{
    /// <summary>
    /// The login-server exchange: 0x00 (S account, S password) is answered by 0x03, the server list,
    /// or 0x01 (S reason), a refusal; then 0x02 (D serverId) is answered by 0x05 (D key), which makes
    /// the ticket, or 0x01. The connection stays open from AuthenticateAsync until Dispose, so the
    /// user may take any time to pick a server.
    /// </summary>
    public class LoginClient : IDisposable
    {
        /// <summary>Log lines; may be called off the main thread.</summary>
        public Action<string> Log { get; set; }

        /// <summary>The server the account last played on, from the list; 0 for none.</summary>
        public int LastServer { get; private set; }

        TcpClient _tcp;
        NetworkStream _stream;
        string _account;
        List<ServerEntry> _servers = new List<ServerEntry>();

        public async Task<List<ServerEntry>> AuthenticateAsync(string host, int port, string account, string password, CancellationToken ct = default)
        {
            if (_tcp != null) throw new InvalidOperationException("already logged in");
            _tcp = new TcpClient { NoDelay = true };
            Log?.Invoke($"[登录] 连 {host}:{port}");
            await _tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
            _stream = _tcp.GetStream();
            _account = account ?? "";
            await WriteAsync(new PacketWriter().C(0x00).S(account).S(password).ToArray(), ct).ConfigureAwait(false);

            var r = await ReadAsync(0x03, ct).ConfigureAwait(false);
            LastServer = r.ReadD();
            int count = r.ReadC();
            var list = new List<ServerEntry>(count);
            for (int i = 0; i < count; i++)
            {
                var s = new ServerEntry();
                s.Id = r.ReadD();
                s.Ip = r.ReadS();
                s.Port = r.ReadD();
                s.Online = r.ReadC() != 0;
                s.CurrentPlayers = r.ReadD();
                s.MaxPlayers = r.ReadD();
                list.Add(s);
            }
            _servers = list;
            Log?.Invoke($"[登录] 通过，{list.Count} 台服务器");
            return list;
        }

        public async Task<GameTicket> SelectServerAsync(int serverId, CancellationToken ct = default)
        {
            if (_stream == null) throw new InvalidOperationException("not logged in");
            var server = _servers.Find(s => s.Id == serverId);
            if (server == null) throw new ArgumentException($"server {serverId} is not in the list", nameof(serverId));
            await WriteAsync(new PacketWriter().C(0x02).D(serverId).ToArray(), ct).ConfigureAwait(false);
            var r = await ReadAsync(0x05, ct).ConfigureAwait(false);
            int key = r.ReadD();
            Log?.Invoke($"[登录] 拿到进服务器 #{serverId} 的票");
            return new GameTicket(server, _account, key);
        }

        async Task WriteAsync(byte[] body, CancellationToken ct)
        {
            byte[] f = Framing.Frame(body);
            await _stream.WriteAsync(f.AsMemory(), ct).ConfigureAwait(false);
        }

        /// <summary>Reads the answer: the expected opcode, or 0x01 which throws LoginException.</summary>
        async Task<PacketReader> ReadAsync(int expect, CancellationToken ct)
        {
            byte[] body = await Framing.ReadAsync(_stream, ct).ConfigureAwait(false);
            if (body == null) throw new EndOfStreamException("login server closed the connection");
            var r = new PacketReader(body, 1, body.Length - 1);
            if (body[0] == 0x01)
            {
                string reason = r.ReadS();
                Log?.Invoke("[登录] 被拒：" + reason);
                throw new LoginException(reason);
            }
            if (body[0] != expect) throw new InvalidDataException($"login server sent 0x{body[0]:X2}, expected 0x{expect:X2}");
            return r;
        }

        public void Dispose()
        {
            var t = _tcp;
            _stream = null;
            if (t == null) return;
            try { t.Client?.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            t.Dispose();
        }
    }
}
