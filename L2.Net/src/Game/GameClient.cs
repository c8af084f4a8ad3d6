using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using L2.Net.Login;
using L2.Net.Wire;

namespace L2.Net.Game
{
    /// <summary>
    /// The game-server connection. Handlers are bound by code before ConnectAsync; a background
    /// thread queues whole messages as they arrive and Pump runs their handlers on the caller's
    /// thread. Plain server messages are `opcode, body`; Ex messages are `0xFE, H sub, body`. The
    /// two code spaces are separate and the last binding of a code wins.
    /// </summary>
    public class GameClient : IDisposable
    {
        /// <summary>Prefix byte of a server Ex message; the 16-bit sub code follows it.</summary>
        public const int ExPrefix = 0xFE;

        /// <summary>Log lines; may be called off the main thread.</summary>
        public Action<string> Log { get; set; }

        /// <summary>The connection dropped; raised on the Pump thread, or synchronously from Dispose.</summary>
        public event Action<string> Disconnected;

        readonly Dictionary<int, Action<PacketReader>> _plain = new Dictionary<int, Action<PacketReader>>();
        readonly Dictionary<int, Action<PacketReader>> _ex = new Dictionary<int, Action<PacketReader>>();
        // A null body marks the end of the connection; _why holds its reason.
        readonly ConcurrentQueue<byte[]> _inbox = new ConcurrentQueue<byte[]>();
        readonly object _sendLock = new object();
        TcpClient _tcp;
        NetworkStream _stream;
        volatile bool _dead;
        volatile bool _disposed;
        volatile string _why;
        int _raised;

        public void Register(int code, Action<PacketReader> handler) => _plain[code] = handler;

        public void RegisterEx(int sub, Action<PacketReader> handler) => _ex[sub] = handler;

        /// <summary>
        /// Connects to the ticket's server and sends the handshake 0x2B (S account, D key). Returns
        /// once the handshake is written; the server's answers arrive through Pump.
        /// </summary>
        public async Task ConnectAsync(GameTicket ticket, CancellationToken ct = default)
        {
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));
            if (_disposed) throw new ObjectDisposedException(nameof(GameClient));
            if (_tcp != null) throw new InvalidOperationException("already connected");
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                await tcp.ConnectAsync(ticket.Server.Ip, ticket.Server.Port, ct).ConfigureAwait(false);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
            lock (_sendLock)
            {
                if (_disposed) { tcp.Dispose(); throw new ObjectDisposedException(nameof(GameClient)); }
                _tcp = tcp;
                _stream = tcp.GetStream();
            }
            Log?.Invoke($"[网络] 已连上 {ticket.Server.Ip}:{ticket.Server.Port}");
            Send(new PacketWriter().C(0x2B).S(ticket.Account).D(ticket.Key).ToArray());
            var t = new Thread(ReadLoop) { IsBackground = true, Name = "GameClient reader" };
            t.Start();
        }

        void ReadLoop()
        {
            string why;
            try
            {
                while (true)
                {
                    byte[] body = Framing.Read(_stream);
                    if (body == null) { why = "服务器关闭了连线"; break; }
                    _inbox.Enqueue(body);
                }
            }
            catch (Exception e)
            {
                why = e.Message;
            }
            _dead = true;
            if (_disposed) return;
            _why = why;
            _inbox.Enqueue(null);
        }

        /// <summary>
        /// Frames and writes one message (opcode first). Throws when not connected or when the
        /// connection is gone.
        /// </summary>
        public void Send(byte[] body)
        {
            byte[] frame = Framing.Frame(body);
            lock (_sendLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(GameClient));
                if (_stream == null) throw new InvalidOperationException("not connected");
                if (_dead) throw new IOException("connection is closed");
                try
                {
                    _stream.Write(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                    _dead = true;
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the handlers of the messages received so far, on the caller's thread, for at most
        /// about ms milliseconds; the rest wait for the next call. A handler that throws is logged
        /// and the next message goes on.
        /// </summary>
        public void Pump(int ms)
        {
            var clock = Stopwatch.StartNew();
            int n = _inbox.Count;
            while (n-- > 0 && clock.ElapsedMilliseconds < ms && _inbox.TryDequeue(out byte[] body))
            {
                if (body == null) { Raise(_why); return; }
                Dispatch(body);
            }
        }

        void Dispatch(byte[] body)
        {
            int op = body[0];
            Dictionary<int, Action<PacketReader>> table = _plain;
            int code = op;
            int at = 1;
            if (op == ExPrefix)
            {
                if (body.Length < 3) { Log?.Invoke("[网络] Ex 包太短，丢掉"); return; }
                code = body[1] | body[2] << 8;
                table = _ex;
                at = 3;
            }
            if (!table.TryGetValue(code, out var h))
            {
                Log?.Invoke(op == ExPrefix ? $"[网络] 未处理 Ex 0x{code:X2}" : $"[网络] 未处理 0x{code:X2}");
                return;
            }
            try
            {
                h(new PacketReader(body, at, body.Length - at));
            }
            catch (Exception e)
            {
                Log?.Invoke((op == ExPrefix ? $"[网络] Ex 0x{code:X2}" : $"[网络] 0x{code:X2}") + $" 处理出错：{e.Message}");
            }
        }

        void Raise(string why)
        {
            if (Interlocked.Exchange(ref _raised, 1) != 0) return;
            Log?.Invoke("[网络] 断线：" + why);
            Disconnected?.Invoke(why);
        }

        /// <summary>Drops the connection at once. Raises Disconnected if it was still up; repeat calls do nothing.</summary>
        public void Dispose()
        {
            bool wasUp;
            lock (_sendLock)
            {
                if (_disposed) return;
                _disposed = true;
                wasUp = _tcp != null;
                _dead = true;
                try { _tcp?.Client?.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                _tcp?.Dispose();
            }
            if (wasUp) Raise("连线已关闭");
        }
    }
}
