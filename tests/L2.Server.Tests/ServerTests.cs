using System.Diagnostics;
using L2.GameServer;
using L2.Net.Game;
using L2.Net.Login;
using L2.State;
using L2.State.Chat;
using L2.State.Lobby;
using L2.State.Movement;
using L2.State.Objects;
using L2.State.Target;
using Xunit;

namespace L2.Server.Tests;

/// <summary>
/// The client's own LoginClient, GameClient and GameSession against the stand-in server, joined as
/// the boot screens join them: log in, pick a server, new GameClient, new GameSession, events,
/// ConnectAsync(ticket), then Pump.
/// </summary>
public sealed class ServerTests : IDisposable
{
    readonly StandInServer _server;
    readonly List<IDisposable> _open = new();

    public ServerTests()
    {
        _server = new StandInServer(ServerData.Load(Path.Combine(AppContext.BaseDirectory, "data.json")));
        _server.Start(0, 0);
    }

    public void Dispose()
    {
        foreach (var d in _open) d.Dispose();
        _server.Stop();
    }

    sealed class Player
    {
        public LoginClient Login;
        public GameClient Net;
        public GameSession S;
        public string Gone;
    }

    async Task<(LoginClient, List<ServerEntry>)> LogIn(string account, string password)
    {
        var login = new LoginClient();
        _open.Add(login);
        var list = await login.AuthenticateAsync(_server.Address, _server.LoginPort, account, password);
        return (login, list);
    }

    /// <summary>Logs in, takes a ticket for server 1 and connects; the caller's events are wired before the connect.</summary>
    async Task<Player> Enter(string account, Action<Player> wire = null)
    {
        var (login, _) = await LogIn(account, account);
        var ticket = await login.SelectServerAsync(1);
        var p = new Player { Login = login, Net = new GameClient() };
        _open.Add(p.Net);
        p.Net.Disconnected += why => p.Gone = why;
        p.S = new GameSession(p.Net);
        wire?.Invoke(p);
        await p.Net.ConnectAsync(ticket);
        return p;
    }

    /// <summary>Pumps the players' messages, as the screens do every frame, until the condition holds.</summary>
    static void PumpUntil(Func<bool> done, params Player[] players)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out waiting for the server");
            foreach (var p in players) p.Net.Pump(50);
            Thread.Sleep(5);
        }
    }

    /// <summary>Connects and picks the character as BootTestScreen does: the last used, else slot 0.</summary>
    async Task<Player> InWorld(string account)
    {
        var p = await Enter(account, q =>
        {
            q.S.Lobby.ListChanged += () =>
            {
                var chars = q.S.Lobby.Characters;
                LobbyRequests.SelectCharacter(q.S, (chars.Find(c => c.LastUsed) ?? chars[0]).Slot);
            };
        });
        PumpUntil(() => p.S.World.Me != null && p.S.Inventory.Loaded && p.S.Skills.Skills.Count > 0, p);
        return p;
    }

    [Fact]
    public async Task Login_lists_the_servers_and_remembers_the_last_one()
    {
        var (login, list) = await LogIn("test", "test");
        Assert.Equal(0, login.LastServer);
        Assert.Equal(new[] { 1, 2 }, list.Select(s => s.Id));
        Assert.All(list, s => Assert.Equal(("127.0.0.1", _server.GamePort, true), (s.Ip, s.Port, s.Online)));
        Assert.Equal(new[] { 100, 20 }, list.Select(s => s.MaxPlayers));
        Assert.Equal(0, list[1].CurrentPlayers);

        var ticket = await login.SelectServerAsync(2);
        var net = new GameClient();
        _open.Add(net);
        var s = new GameSession(net);
        bool listed = false;
        s.Lobby.ListChanged += () => listed = true;
        await net.ConnectAsync(ticket);
        PumpUntil(() => listed, new Player { Net = net });

        var (again, list2) = await LogIn("test", "test");
        Assert.Equal(2, again.LastServer);
        Assert.Equal(1, list2.Single(x => x.Id == 2).CurrentPlayers);
    }

    [Theory]
    [InlineData("test", "wrong", "密码错误")]
    [InlineData("nobody", "test", "帐号不存在")]
    public async Task Login_refusal_throws_LoginException_with_the_reason(string account, string password, string reason)
    {
        var e = await Assert.ThrowsAsync<LoginException>(() => LogIn(account, password));
        Assert.Equal(reason, e.Message);
    }

    [Fact]
    public async Task Handshake_with_an_outdated_key_is_refused_and_closed()
    {
        var (login, _) = await LogIn("test", "test");
        var old = await login.SelectServerAsync(1);
        await login.SelectServerAsync(1);                 // a new key replaces the old one
        var p = new Player { Net = new GameClient() };
        _open.Add(p.Net);
        p.Net.Disconnected += why => p.Gone = why;
        p.S = new GameSession(p.Net);
        await p.Net.ConnectAsync(old);
        PumpUntil(() => p.Gone != null, p);
        Assert.Equal(StandInServer.BadTicket, p.S.LobbyExtra.LoginFailReason);
        Assert.Empty(p.S.Lobby.Characters);
    }

    [Fact]
    public async Task Character_list_arrives_after_the_handshake()
    {
        var p = await Enter("test");
        PumpUntil(() => p.S.Lobby.Characters.Count > 0, p);
        var chars = p.S.Lobby.Characters;
        Assert.Equal(new[] { "Tester", "Helper" }, chars.Select(c => c.Name));
        Assert.Equal(7, p.S.Lobby.MaxCharacters);
        CharSlot t = chars[0], h = chars[1];
        Assert.Equal((5, -71338, 258271, -3104, 120.0, 140.0), (t.Level, t.X, t.Y, t.Z, t.Hp, t.MaxHp));
        Assert.Equal((2369, 3), (t.Paperdoll[7], t.WeaponEnchant));
        // The second entry only lines up if every field of the first has the right width.
        Assert.Equal((1, 1, 18, 25, 20, 835863L), (h.Race, h.Sex, h.BaseClass, h.ClassId, h.Level, h.Exp));
        Assert.Equal((2, 1, 1), (h.HairStyle, h.HairColor, h.Face));
    }

    [Fact]
    public async Task Create_sends_templates_then_adds_the_character()
    {
        var p = await Enter("test", q => q.S.Lobby.Created += () => CreateRequests.RequestList(q.S));
        PumpUntil(() => p.S.Lobby.Characters.Count == 2, p);
        CreateRequests.Templates(p.S);
        PumpUntil(() => p.S.LobbyExtra.Templates.Count > 0, p);
        Assert.Equal(11, p.S.LobbyExtra.Templates.Count);
        var dwarf = p.S.LobbyExtra.Templates.Single(t => t.ClassId == 53);
        Assert.Equal((4, 39, 29, 45, 20, 10, 27), (dwarf.Race, dwarf.Str, dwarf.Dex, dwarf.Con, dwarf.Int, dwarf.Wit, dwarf.Men));

        CreateRequests.Create(p.S, "Newbie", 4, true, 53, 1, 2, 0);
        PumpUntil(() => p.S.Lobby.Characters.Count == 3, p);
        var n = p.S.Lobby.Characters[2];
        Assert.Equal(("Newbie", 4, 1, 53, 1, 80.0), (n.Name, n.Race, n.Sex, n.ClassId, n.Level, n.MaxHp));
    }

    [Theory]
    [InlineData("  ", 4)]
    [InlineData("other", 2)]                         // taken on another account, any case
    [InlineData("ABCDEFGHIJKLMNOPQ", 3)]
    public async Task Create_refuses_a_bad_name_with_its_reason(string name, int why)
    {
        int got = -1;
        var p = await Enter("test", q => q.S.Lobby.CreateFailed += w => got = w);
        CreateRequests.Create(p.S, name, 0, false, 0, 0, 0, 0);
        PumpUntil(() => got != -1, p);
        Assert.Equal(why, got);
    }

    [Fact]
    public async Task Delete_removes_the_character_and_resends_the_list()
    {
        int lists = 0;
        var p = await Enter("test", q => q.S.Lobby.ListChanged += () => lists++);
        PumpUntil(() => lists == 1, p);
        CreateRequests.Delete(p.S, 0);
        PumpUntil(() => lists == 2, p);
        Assert.Equal(new[] { "Helper" }, p.S.Lobby.Characters.Select(c => c.Name));
    }

    [Fact]
    public async Task Delete_of_a_missing_slot_fails()
    {
        int why = -1;
        var p = await Enter("empty", q => q.S.Lobby.DeleteFailed += w => why = w);
        CreateRequests.Delete(p.S, 0);
        PumpUntil(() => why != -1, p);
        Assert.Equal(1, why);
    }

    [Fact]
    public async Task Select_enters_the_world_with_the_characters_data()
    {
        CharSlot picked = null;
        var p = await Enter("test", q =>
        {
            q.S.Lobby.ListChanged += () => LobbyRequests.SelectCharacter(q.S, 1);
            q.S.Lobby.CharacterSelected += c => picked = c;
        });
        PumpUntil(() => p.S.World.Me != null && p.S.Skills.Skills.Count > 0, p);

        Assert.Equal(("Helper", 46934, 51467, -2977), (picked.Name, picked.X, picked.Y, picked.Z));
        PlayerObject me = p.S.World.Me;
        Assert.Equal(("Helper", 20, 400, 400, 25), (me.Name, me.Level, me.CurHp, me.MaxHp, p.S.World.My.ClassId));
        MyStats my = p.S.World.My;
        Assert.Equal((21, 24, 122, 7.5f), (my.Str, my.Dex, my.RunSpd, me.CollisionRadius));
        // Fields near the end of UserInfo are read only if the whole message lines up.
        Assert.Equal((200, 200, 0xFFFFFF), (my.MaxCp, my.CurCp, my.NameColor));
        Assert.Equal(3, p.S.World.CountNpcs());
        Assert.Contains(p.S.World.All.Values, o => o is NpcObject { NpcId: 30001, X: -71100 });
        Assert.Equal(340, p.S.Inventory.Adena);
        Assert.Equal(1011, p.S.Skills.Skills.Single().Id);

        // The next list marks the character played last.
        var again = await Enter("test");
        PumpUntil(() => again.S.Lobby.Characters.Count > 0, again);
        Assert.Equal(new[] { false, true }, again.S.Lobby.Characters.Select(c => c.LastUsed));
    }

    [Fact]
    public async Task Two_players_see_each_other_move_and_talk()
    {
        var a = await InWorld("test");
        var b = await InWorld("second");
        PumpUntil(() => a.S.World.CountPlayers() == 1 && b.S.World.CountPlayers() == 1, a, b);
        var bSeenByA = (PlayerObject)a.S.World.All[b.S.World.Me.ObjectId];
        Assert.Equal(("Other", 2, 31, -71400), (bSeenByA.Name, bSeenByA.Race, bSeenByA.BaseClass, bSeenByA.X));
        Assert.Equal(2369, ((PlayerObject)b.S.World.All[a.S.World.Me.ObjectId]).PaperdollDisplay[2]);

        MoveRequests.MoveTo(b.S, -71000, 258000, -3100);
        PumpUntil(() => bSeenByA.Moving && b.S.World.Me.Moving, a, b);
        Assert.Equal((-71000, -71400), (bSeenByA.DestX, bSeenByA.X));

        ChatRequests.Say(a.S, "你好");
        PumpUntil(() => a.S.Chat.Lines.Count == 1 && b.S.Chat.Lines.Count == 1, a, b);
        Assert.Equal(("Tester", "你好"), (b.S.Chat.Lines[0].Name, b.S.Chat.Lines[0].Text));

        b.Net.Dispose();
        PumpUntil(() => a.S.World.CountPlayers() == 0, a);
    }

    [Fact]
    public async Task Target_is_confirmed_then_cancelled()
    {
        var p = await InWorld("test");
        var changes = new List<int>();
        p.S.Target.Changed += id => changes.Add(id);
        var monster = p.S.World.All.Values.OfType<NpcObject>().Single(n => n.NpcId == 20002);
        TargetRequests.Select(p.S, monster.ObjectId);
        PumpUntil(() => changes.Count == 1, p);
        Assert.Equal((monster.ObjectId, 5 - 6), (p.S.Target.MyTargetId, p.S.Target.Color));

        TargetRequests.Cancel(p.S);
        PumpUntil(() => changes.Count == 2, p);
        Assert.Equal(0, p.S.Target.MyTargetId);
    }

    [Fact]
    public async Task Typed_commands_reach_the_clients_state()
    {
        var p = await InWorld("test");
        int id = _server.Clients().Single(c => c.Kind == ConnectionKind.Game).Id;

        string said = _server.Command($"send {id} C 0x4A D 7 D 1 S GM D 0 S \"hello there\"");
        Assert.StartsWith("sent 0x4A", said);
        _server.Command("sendex 0xE5 D 3");
        PumpUntil(() => p.S.Chat.Lines.Count == 1 && p.S.LobbyExtra.Pwd2Window == 3, p);
        Assert.Equal((7, 1, "GM", "hello there"), (p.S.Chat.Lines[0].ObjectId, p.S.Chat.Lines[0].Type, p.S.Chat.Lines[0].Name, p.S.Chat.Lines[0].Text));
    }
}
