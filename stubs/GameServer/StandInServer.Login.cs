// Stand-in for the game's login server: account check, server list, last server and the key that
// the game server then checks.
using L2.Net.Wire;

namespace L2.GameServer;

public sealed partial class StandInServer
{
    /// <summary>One login request. Returns false to close the connection.</summary>
    bool HandleLogin(Connection c, byte[] body)
    {
        var r = new PacketReader(body, 1, body.Length - 1);
        switch (body[0])
        {
            case 0x00:
            {
                string account = r.ReadS(), password = r.ReadS();
                AccountData a = _data.FindAccount(account);
                if (a == null) { c.Send(Messages.LoginFail("帐号不存在")); return true; }
                if (a.Password != password) { c.Send(Messages.LoginFail("密码错误")); return true; }
                c.Account = a;
                c.Send(Messages.ServerList(a.LastServer, _data.Servers, Address, GamePort, PlayersOn));
                return true;
            }
            case 0x02:
            {
                int id = r.ReadD();
                if (c.Account == null) { c.Send(Messages.LoginFail("还没有登录")); return true; }
                if (_data.Servers.Find(s => s.Id == id) == null) { c.Send(Messages.LoginFail("没有这个服务器：" + id)); return true; }
                if (PlayersOn(id) >= _data.Servers.Find(s => s.Id == id).Max) { c.Send(Messages.LoginFail("服务器已满")); return true; }
                c.Account.LastServer = id;
                c.Account.Key = Random.Shared.Next(1, int.MaxValue);
                c.Send(Messages.PlayOk(c.Account.Key));
                return true;
            }
            default:
                _log($"{c.Label}: login request 0x{body[0]:X2} not known");
                return true;
        }
    }
}
