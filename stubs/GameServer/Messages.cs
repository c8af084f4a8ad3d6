// Stand-in for the game's login and game server: the server messages, each written field by field
// in the order the client's handler in L2.State reads it. Fields the handlers skip are zero.
using L2.Net.Wire;

namespace L2.GameServer;

public static class Messages
{
    // ---- login server ----

    /// <summary>0x01: login refused, with the reason shown to the player.</summary>
    public static byte[] LoginFail(string reason) => new PacketWriter().C(0x01).S(reason).ToArray();

    /// <summary>0x03: the server list. players counts the game connections on each server.</summary>
    public static byte[] ServerList(int lastServer, IReadOnlyList<ServerInfo> servers, string ip, int port,
                                    Func<int, int> players)
    {
        var w = new PacketWriter().C(0x03).D(lastServer).C(servers.Count);
        foreach (var s in servers)
            w.D(s.Id).S(ip).D(port).C(1).D(players(s.Id)).D(s.Max);
        return w.ToArray();
    }

    /// <summary>0x05: admitted to a server with this key.</summary>
    public static byte[] PlayOk(int key) => new PacketWriter().C(0x05).D(key).ToArray();

    // ---- lobby (L2.State/src/Lobby) ----

    /// <summary>0x0A: the game handshake is refused (LobbyExtra.cs).</summary>
    public static byte[] GameLoginFail(int reason) => new PacketWriter().C(0x0A).D(reason).ToArray();

    /// <summary>0x09 CharSelectionInfo (Lobby.cs CharSelectionInfo.Handle).</summary>
    public static byte[] CharSelectionInfo(AccountData a, int max)
    {
        var w = new PacketWriter().C(0x09).D(a.Characters.Count).D(max).C(0);
        foreach (var c in a.Characters)
        {
            w.S(c.Name).D(c.ObjectId).S(a.Name).D(0).D(0).D(0);
            w.D(c.Sex).D(c.Race).D(c.BaseClass).D(1);
            w.D(c.X).D(c.Y).D(c.Z);
            w.F(c.Hp).F(c.Mp);
            w.D(c.Sp).Q(c.Exp).F(0).D(c.Level);
            w.Zero(40);
            int[] doll = Paperdoll(c, false);
            for (int k = 0; k < 26; k++) w.D(doll[k]);
            w.D(c.HairStyle).D(c.HairColor).D(c.Face);
            w.F(c.MaxHp).F(c.MaxMp);
            w.D(0);                                      // delete countdown: characters go at once
            w.D(c.ClassId);
            w.D(c.ObjectId == a.LastCharacter ? 1 : 0);
            w.C(WeaponEnchant(c));
            w.Zero(44);
        }
        return w.ToArray();
    }

    /// <summary>0x0D: the create templates, each stat as three D with the value in the middle.</summary>
    public static byte[] Templates(IReadOnlyList<TemplateData> list)
    {
        var w = new PacketWriter().C(0x0D).D(list.Count);
        foreach (var t in list)
        {
            w.D(t.Race).D(t.ClassId);
            foreach (int v in new[] { t.Str, t.Dex, t.Con, t.Int, t.Wit, t.Men }) w.D(0).D(v).D(0);
        }
        return w.ToArray();
    }

    /// <summary>0x0F create ok (the handler reads no body).</summary>
    public static byte[] CreateOk() => new PacketWriter().C(0x0F).ToArray();

    /// <summary>0x10 create failed: 1 full, 2 name taken, 3 name too long, 4 name not allowed.</summary>
    public static byte[] CreateFail(int why) => new PacketWriter().C(0x10).D(why).ToArray();

    public static byte[] DeleteOk() => new PacketWriter().C(0x1D).ToArray();

    public static byte[] DeleteFail(int why) => new PacketWriter().C(0x1E).D(why).ToArray();

    /// <summary>0x0B CharSelected (Creation.cs CharSelected.Handle).</summary>
    public static byte[] CharSelected(CharacterData c) => new PacketWriter().C(0x0B)
        .S(c.Name).D(c.ObjectId).S(c.Title).D(0).D(0).D(0)
        .D(c.Sex).D(c.Race).D(c.ClassId).D(1)
        .D(c.X).D(c.Y).D(c.Z)
        .ToArray();

    /// <summary>0x71: answer to a restart request.</summary>
    public static byte[] RestartResponse(bool ok) => new PacketWriter().C(0x71).D(ok ? 1 : 0).ToArray();

    public static byte[] LogoutOk() => new PacketWriter().C(0x84).ToArray();

    // ---- world objects (L2.State/src/Objects) ----

    /// <summary>0x32 UserInfo (UserInfo.Handle): the player's own character.</summary>
    public static byte[] UserInfo(CharacterData c, TemplateData t, int inventoryLimit)
    {
        var w = new PacketWriter().C(0x32);
        w.D(c.X).D(c.Y).D(c.Z).D(c.Heading).D(c.ObjectId);
        w.S(c.Name).D(c.Race).D(c.Sex).D(c.BaseClass).D(c.Level);
        w.Q(c.Exp).F(0);
        w.D(t.Str).D(t.Dex).D(t.Con).D(t.Int).D(t.Wit).D(t.Men);
        w.D(c.MaxHp).D(c.Hp).D(c.MaxMp).D(c.Mp);
        w.D(c.Sp).D(0).D(0).D(0);                       // sp, load, max load, pAtk mod
        int[] oids = Paperdoll(c, true), ids = Paperdoll(c, false);
        for (int i = 0; i < 26; i++) w.D(oids[i]);
        for (int i = 0; i < 26; i++) w.D(ids[i]);
        w.Zero(26 * 4).Zero(8);
        w.D(t.PAtk).D(t.AtkSpd).D(t.PDef).D(t.Evasion).D(t.Accuracy).D(t.Critical);
        w.D(t.MAtk).D(t.CastSpd).D(t.AtkSpd).D(t.MDef);
        w.D(0).D(0);                                     // pvp flag, karma
        Speeds(w, t.RunSpd, t.WalkSpd, t.Radius, t.Height);
        w.D(c.HairStyle).D(c.HairColor).D(c.Face);
        w.D(0).S(c.Title);                               // GM flag, title
        w.D(0).D(0).D(0).D(0).D(0);                      // clan, crest, ally, ally crest, relation
        w.C(0).C(0).C(0);                                // mount, store type, crafting
        w.D(0).D(0);                                     // pk, pvp kills
        w.H(0);                                          // cubics
        w.C(0).D(0).C(0).D(0);
        w.H(0).H(0);                                     // recommendations left / had
        w.D(0);
        w.H(inventoryLimit);
        w.D(c.ClassId).D(0);
        w.D(c.MaxCp).D(c.Cp);
        w.C(WeaponEnchant(c)).C(0).D(0);
        w.C(0).C(0).C(0);                                // noble, hero, fishing
        w.D(0).D(0).D(0);                                // fishing x y z
        w.D(0xFFFFFF);                                   // name colour
        w.C(1);                                          // running
        w.D(0).D(0).D(0).D(0);                           // pledge class, pledge type, title colour, cursed weapon
        w.D(0);                                          // transformation
        w.H(-2).H(0);                                    // attack element: none
        for (int i = 0; i < 6; i++) w.H(0);
        w.D(0).D(0).D(0).D(0);                           // unknown, fame, unknown, vitality
        return w.ToArray();
    }

    /// <summary>0x31 CharInfo (CharInfo.Handle): another player in view.</summary>
    public static byte[] CharInfo(CharacterData c, TemplateData t)
    {
        var w = new PacketWriter().C(0x31);
        w.D(c.X).D(c.Y).D(c.Z).D(0).D(c.ObjectId);
        w.S(c.Name).D(c.Race).D(c.Sex).D(c.BaseClass);
        // 21 slots: the 26 of UserInfo without the five jewel slots 1..5, so right hand 7 is 2 here
        // (the actor views read 7 for the own character and 2 for others).
        int[] ids = Paperdoll(c, false);
        for (int i = 0; i < 21; i++) w.D(ids[i == 0 ? 0 : i + 5]);
        w.Zero(84).Zero(8);
        w.D(0).D(0).D(t.CastSpd).D(0).D(0);              // pvp flag, karma, cast speed, clan, ally
        Speeds(w, t.RunSpd, t.WalkSpd, t.Radius, t.Height);
        w.D(c.HairStyle).D(c.HairColor).D(c.Face);
        w.S(c.Title);
        w.Zero(16);
        w.C(1).C(1).C(0).C(c.Hp <= 0 ? 1 : 0);           // standing, running, in combat, dead
        w.C(0).C(0).C(0);                                // invisible, talking, store type
        w.H(0);                                          // cubics
        w.C(0).D(0).C(0).H(0).D(0).D(c.ClassId).D(0);
        w.C(WeaponEnchant(c)).C(0).D(0);
        w.C(0).C(0).C(0);                                // noble, hero, fishing
        w.Zero(12);
        w.D(0xFFFFFF).D(c.Heading).D(0).D(0).D(0xFFFF77);
        return w.ToArray();
    }

    /// <summary>0x0C NpcInfo (NpcInfo.Handle). The NPC id goes out with +1000000.</summary>
    public static byte[] NpcInfo(NpcData n)
    {
        var w = new PacketWriter().C(0x0C);
        w.D(n.ObjectId).D(n.NpcId + 1000000).D(n.Attackable ? 1 : 0);
        w.D(n.X).D(n.Y).D(n.Z).D(n.Heading);
        w.D(0).D(0).D(0);                                // magic speed, cast speed, walk speed
        Speeds(w, n.RunSpd, n.WalkSpd, n.Radius, n.Height);
        w.D(n.RHand).D(n.Chest).D(n.LHand);
        w.C(1).C(0).C(0).C(0);                           // collision type, running, in combat, dead
        return w.ToArray();
    }

    /// <summary>0x08 DeleteObject: the object leaves view.</summary>
    public static byte[] DeleteObject(int objectId) => new PacketWriter().C(0x08).D(objectId).ToArray();

    // ---- movement, target, chat ----

    /// <summary>0x2F MoveToLocation: destination first, then the current position.</summary>
    public static byte[] MoveToLocation(int id, int dx, int dy, int dz, int x, int y, int z) =>
        new PacketWriter().C(0x2F).D(id).D(dx).D(dy).D(dz).D(x).D(y).D(z).ToArray();

    /// <summary>0x47 StopMove.</summary>
    public static byte[] StopMove(CharacterData c) =>
        new PacketWriter().C(0x47).D(c.ObjectId).D(c.X).D(c.Y).D(c.Z).D(c.Heading).ToArray();

    /// <summary>0xB9 MyTargetSelected: target and its colour (level difference).</summary>
    public static byte[] MyTargetSelected(int id, int color) =>
        new PacketWriter().C(0xB9).D(id).H(color).D(0).ToArray();

    /// <summary>0x23 TargetSelected: what others see of a player's target.</summary>
    public static byte[] TargetSelected(CharacterData c) =>
        new PacketWriter().C(0x23).D(c.ObjectId).D(c.TargetId).D(c.X).D(c.Y).D(c.Z).D(0).ToArray();

    /// <summary>0x24 TargetUnselected.</summary>
    public static byte[] TargetUnselected(CharacterData c) =>
        new PacketWriter().C(0x24).D(c.ObjectId).D(c.X).D(c.Y).D(c.Z).D(0).ToArray();

    /// <summary>0x1F ActionFail: the request could not be done.</summary>
    public static byte[] ActionFail() => new PacketWriter().C(0x1F).ToArray();

    /// <summary>0x4A CreatureSay: a plain line (no message id), type is the chat channel.</summary>
    public static byte[] CreatureSay(int objectId, int type, string name, string text) =>
        new PacketWriter().C(0x4A).D(objectId).D(type).S(name).D(0).S(text).ToArray();

    // ---- items, skills ----

    /// <summary>0x11 ItemList: a flag to open the window, then 68-byte item records.</summary>
    public static byte[] ItemList(CharacterData c, bool show)
    {
        var w = new PacketWriter().C(0x11).H(show ? 1 : 0).H(c.Items.Count);
        foreach (var it in c.Items)
        {
            w.D(it.ObjectId).D(it.ItemId).D(it.Equipped ? it.Slot : 0).Q(it.Count);
            w.H(it.Type2).H(0).H(it.Equipped ? 1 : 0).D(it.BodyPart);
            w.H(it.Enchant).H(0).D(0).D(-1).D(-9999);    // augmentation, mana, time: none
            w.H(-2).H(0);                                // attack element: none
            for (int i = 0; i < 6; i++) w.H(0);
            w.Zero(6);
        }
        return w.ToArray();
    }

    /// <summary>0x5F SkillList.</summary>
    public static byte[] SkillList(CharacterData c)
    {
        var w = new PacketWriter().C(0x5F).D(c.Skills.Count);
        foreach (var s in c.Skills) w.D(s.Passive ? 1 : 0).D(s.Level).D(s.Id).C(0).C(0);
        return w.ToArray();
    }

    // ---- shared parts ----

    /// <summary>Speeds.Read: run and walk speed, 24 unused bytes, move and attack multipliers, collision size.</summary>
    static void Speeds(PacketWriter w, int run, int walk, double radius, double height)
    {
        w.D(run).D(walk).Zero(24);
        w.F(1.0).F(1.0).F(radius).F(height);
    }

    /// <summary>The 26 paperdoll slots: item object ids or item ids of the worn items.</summary>
    static int[] Paperdoll(CharacterData c, bool objectIds)
    {
        var d = new int[26];
        foreach (var it in c.Items)
            if (it.Slot >= 0 && it.Slot < 26) d[it.Slot] = objectIds ? it.ObjectId : it.ItemId;
        return d;
    }

    /// <summary>Enchant of the item worn in the right hand (paperdoll slot 7).</summary>
    static int WeaponEnchant(CharacterData c)
    {
        foreach (var it in c.Items) if (it.Slot == 7) return it.Enchant;
        return 0;
    }
}
