// Stand-in for the game's login and game server: listens on 127.0.0.1 only, one port for the
// login server and one for the game server, and runs every request under one lock.
using System.Net;
using System.Net.Sockets;

namespace L2.GameServer;

public sealed partial class StandInServer : IDisposable
{
    readonly ServerData _data;
    readonly Action<string> _log;
    readonly object _sync = new object();
    readonly List<Connection> _clients = new();
    readonly List<Task> _tasks = new();
    readonly CancellationTokenSource _cts = new();
    TcpListener _login, _game;
    int _nextClient = 1;

    public StandInServer(ServerData data, Action<string> log = null)
    {
        _data = data;
        _log = log ?? (_ => { });
    }

    /// <summary>The ports actually bound (a port of 0 asks the system for a free one).</summary>
    public int LoginPort { get; private set; }
    public int GamePort { get; private set; }

    /// <summary>The address both listeners are bound to, sent in the server list.</summary>
    public string Address => ((IPEndPoint)_game.LocalEndpoint).Address.ToString();

    public void Start(int loginPort, int gamePort)
    {
        _login = new TcpListener(IPAddress.Loopback, loginPort);
        _game = new TcpListener(IPAddress.Loopback, gamePort);
        _login.Start();
        _game.Start();
        LoginPort = ((IPEndPoint)_login.LocalEndpoint).Port;
        GamePort = ((IPEndPoint)_game.LocalEndpoint).Port;
        lock (_sync)
        {
            _tasks.Add(AcceptLoop(_login, ConnectionKind.Login));
            _tasks.Add(AcceptLoop(_game, ConnectionKind.Game));
        }
        _log($"login server on {Address}:{LoginPort}, game server on {Address}:{GamePort}");
    }

    /// <summary>Stops listening, closes every connection and waits for their loops to end.</summary>
    public void Stop()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        try { _login?.Stop(); } catch (Exception) { }
        try { _game?.Stop(); } catch (Exception) { }
        Task[] tasks;
        lock (_sync)
        {
            foreach (var c in _clients) c.Close();
            tasks = _tasks.ToArray();
        }
        try { Task.WaitAll(tasks, TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    public void Dispose() => Stop();

    /// <summary>The connected clients, oldest first.</summary>
    public List<Connection> Clients()
    {
        lock (_sync) return new List<Connection>(_clients);
    }

    async Task AcceptLoop(TcpListener listener, ConnectionKind kind)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) { return; }
            lock (_sync)
            {
                var c = new Connection(_nextClient++, kind, tcp, _log);
                _clients.Add(c);
                _log($"{c.Label} connected");
                _tasks.Add(Serve(c));
            }
        }
    }

    async Task Serve(Connection c)
    {
        await Task.Yield();
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                byte[] body = await c.ReadAsync(_cts.Token);
                if (body == null) break;
                lock (_sync)
                {
                    _log($"{c.Label} <- {Connection.Describe(body, c.Kind == ConnectionKind.Game ? 0xD0 : -1)} body [{Hex(body, BodyStart(c, body))}]");
                    bool keep = true;
                    try { keep = c.Kind == ConnectionKind.Login ? HandleLogin(c, body) : HandleGame(c, body); }
                    catch (Exception e) when (e is IndexOutOfRangeException or FormatException)
                    {
                        _log($"{c.Label}: request too short or malformed ({e.Message}), not answered");
                    }
                    if (!keep) break;
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception e)
        {
            _log($"{c.Label}: {e.GetType().Name}: {e.Message}");
        }
        lock (_sync)
        {
            _clients.Remove(c);
            if (c.InWorld) LeaveWorld(c);
            _log($"{c.Label} closed");
        }
        c.Close();
    }

    static int BodyStart(Connection c, byte[] body) =>
        c.Kind == ConnectionKind.Game && body[0] == 0xD0 && body.Length >= 3 ? 3 : 1;

    public static string Hex(byte[] b, int from = 0)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = from; i < b.Length; i++)
        {
            if (i > from) sb.Append(' ');
            sb.Append(b[i].ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>Game connections with a character in the world.</summary>
    IEnumerable<Connection> InWorld()
    {
        foreach (var c in _clients)
            if (c.Kind == ConnectionKind.Game && c.InWorld) yield return c;
    }

    /// <summary>Game connections admitted to a server id, for the server list's player count.</summary>
    int PlayersOn(int serverId)
    {
        int n = 0;
        foreach (var c in _clients)
            if (c.Kind == ConnectionKind.Game && c.Account != null && c.ServerId == serverId) n++;
        return n;
    }
}
