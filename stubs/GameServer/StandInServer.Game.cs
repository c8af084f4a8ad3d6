// Stand-in for the game's game server: the handshake, the lobby (list, templates, create, delete,
// select, enter) and the world (move, target, chat, items, skills, NPCs and other players).
using L2.Net.Wire;

namespace L2.GameServer;

public sealed partial class StandInServer
{
    /// <summary>0x0A reason sent when the account or key of the handshake does not match.</summary>
    public const int BadTicket = 1;

    /// <summary>One game request. Returns false to close the connection.</summary>
    bool HandleGame(Connection c, byte[] body)
    {
        byte op = body[0];
        if (op == 0x2B) return Handshake(c, new PacketReader(body, 1, body.Length - 1));
        if (c.Account == null)
        {
            _log($"{c.Label}: 0x{op:X2} before the handshake, closing");
            return false;
        }
        if (op == 0xD0 && body.Length >= 3)
            return HandleGameEx(c, body[1] | body[2] << 8, new PacketReader(body, 3, body.Length - 3));

        var r = new PacketReader(body, 1, body.Length - 1);
        AccountData a = c.Account;
        switch (op)
        {
            // ---- lobby ----
            case 0x13:
                c.Send(Messages.Templates(_data.Templates));
                return true;
            case 0x0C:
                Create(c, r);
                return true;
            case 0x0D:
            {
                int slot = r.ReadD();
                if (c.InWorld || slot < 0 || slot >= a.Characters.Count) { c.Send(Messages.DeleteFail(1)); return true; }
                CharacterData gone = a.Characters[slot];
                a.Characters.RemoveAt(slot);
                if (a.LastCharacter == gone.ObjectId) a.LastCharacter = 0;
                c.Send(Messages.DeleteOk());
                c.Send(Messages.CharSelectionInfo(a, _data.MaxCharacters));
                return true;
            }
            case 0x12:
            {
                int slot = r.ReadD();
                if (c.InWorld || slot < 0 || slot >= a.Characters.Count) { c.Send(Messages.ActionFail()); return true; }
                c.Character = a.Characters[slot];
                a.LastCharacter = c.Character.ObjectId;
                c.Send(Messages.CharSelected(c.Character));
                return true;
            }
            case 0x11:
                if (c.Character == null || c.InWorld) { c.Send(Messages.ActionFail()); return true; }
                EnterWorld(c);
                return true;
            case 0x57:
                // Restart: back to the character list.
                if (c.InWorld) LeaveWorld(c);
                c.Character = null;
                c.Send(Messages.RestartResponse(true));
                c.Send(Messages.CharSelectionInfo(a, _data.MaxCharacters));
                return true;
            case 0x00:
                if (c.InWorld) LeaveWorld(c);
                c.Send(Messages.LogoutOk());
                return false;
        }

        if (!c.InWorld)
        {
            _log($"{c.Label}: 0x{op:X2} outside the world, ignored");
            return true;
        }
        CharacterData me = c.Character;
        switch (op)
        {
            // ---- world ----
            case 0x0F:
            {
                // Destination, then the origin the client stands on; with no walking simulated
                // here, the character is taken to be at its destination from now on.
                int dx = r.ReadD(), dy = r.ReadD(), dz = r.ReadD();
                int fx = r.ReadD(), fy = r.ReadD(), fz = r.ReadD();
                me.X = dx; me.Y = dy; me.Z = dz;
                Broadcast(Messages.MoveToLocation(me.ObjectId, dx, dy, dz, fx, fy, fz));
                return true;
            }
            case 0x59:
                me.X = r.ReadD(); me.Y = r.ReadD(); me.Z = r.ReadD(); me.Heading = r.ReadD();
                return true;
            case 0x47:
                me.X = r.ReadD(); me.Y = r.ReadD(); me.Z = r.ReadD(); me.Heading = r.ReadD();
                Broadcast(Messages.StopMove(me));
                return true;
            case 0x1F:
            {
                int id = r.ReadD();
                if (!Target(me, id, out int color)) { c.Send(Messages.ActionFail()); return true; }
                me.TargetId = id;
                c.Send(Messages.MyTargetSelected(id, color));
                Broadcast(Messages.TargetSelected(me), c);
                return true;
            }
            case 0x48:
                me.TargetId = 0;
                Broadcast(Messages.TargetUnselected(me));
                return true;
            case 0x49:
                Say(c, r.ReadS(), r.ReadD(), r);
                return true;
            case 0x14:
                c.Send(Messages.ItemList(me, true));
                return true;
            case 0x50:
                c.Send(Messages.SkillList(me));
                return true;
        }
        _log($"{c.Label}: 0x{op:X2} has no answer here");
        return true;
    }

    bool HandleGameEx(Connection c, int sub, PacketReader r)
    {
        switch (sub)
        {
            case 0x36:
                // The client asks for the list again (after a create).
                c.Send(Messages.CharSelectionInfo(c.Account, _data.MaxCharacters));
                return true;
        }
        _log($"{c.Label}: Ex 0x{sub:X4} has no answer here");
        return true;
    }

    /// <summary>0x2B: S account, D key. The key is the one the login server gave the account last.</summary>
    bool Handshake(Connection c, PacketReader r)
    {
        string account = r.ReadS();
        int key = r.ReadD();
        AccountData a = _data.FindAccount(account);
        if (c.Account != null || a == null || a.Key == 0 || a.Key != key)
        {
            c.Send(Messages.GameLoginFail(BadTicket));
            return false;
        }
        c.Account = a;
        c.ServerId = a.LastServer;
        c.Send(Messages.CharSelectionInfo(a, _data.MaxCharacters));
        return true;
    }

    /// <summary>0x0C: S name, D race, D sex, D class, six D, D hair style, D hair colour, D face.</summary>
    void Create(Connection c, PacketReader r)
    {
        string name = r.ReadS();
        int race = r.ReadD(), sex = r.ReadD(), classId = r.ReadD();
        for (int i = 0; i < 6; i++) r.ReadD();
        int hairStyle = r.ReadD(), hairColor = r.ReadD(), face = r.ReadD();

        name = name.Trim();
        int why = c.Account.Characters.Count >= _data.MaxCharacters ? 1
                : name.Length == 0 ? 4
                : name.Length > 16 ? 3
                : _data.FindCharacter(name) != null ? 2
                : 0;
        if (why != 0) { c.Send(Messages.CreateFail(why)); return; }

        NewCharacterData n = _data.NewCharacter;
        var ch = new CharacterData
        {
            Name = name, Race = race, Sex = sex, ClassId = classId, BaseClass = classId,
            Level = n.Level, X = n.X, Y = n.Y, Z = n.Z,
            Hp = n.MaxHp, MaxHp = n.MaxHp, Mp = n.MaxMp, MaxMp = n.MaxMp, Cp = n.MaxCp, MaxCp = n.MaxCp,
            HairStyle = hairStyle, HairColor = hairColor, Face = face,
        };
        foreach (var it in n.Items)
            ch.Items.Add(new ItemData { ItemId = it.ItemId, Count = it.Count, Slot = it.Slot, BodyPart = it.BodyPart, Type2 = it.Type2, Enchant = it.Enchant });
        foreach (var s in n.Skills)
            ch.Skills.Add(new SkillData { Id = s.Id, Level = s.Level, Passive = s.Passive });
        _data.Adopt(ch, c.Account.Name);
        c.Account.Characters.Add(ch);
        c.Send(Messages.CreateOk());
    }

    /// <summary>
    /// EnterWorld: the character itself, the NPCs of the data file, the players already in the
    /// world (who in turn see the newcomer), then its items and skills.
    /// </summary>
    void EnterWorld(Connection c)
    {
        CharacterData me = c.Character;
        c.InWorld = true;
        c.Send(Messages.UserInfo(me, Template(me), _data.InventoryLimit));
        foreach (var n in _data.Npcs) c.Send(Messages.NpcInfo(n));
        foreach (var o in InWorld())
        {
            if (o == c) continue;
            c.Send(Messages.CharInfo(o.Character, Template(o.Character)));
            o.Send(Messages.CharInfo(me, Template(me)));
        }
        c.Send(Messages.ItemList(me, false));
        c.Send(Messages.SkillList(me));
    }

    /// <summary>The character leaves the world: the others drop it from view.</summary>
    void LeaveWorld(Connection c)
    {
        c.InWorld = false;
        c.Character.TargetId = 0;
        Broadcast(Messages.DeleteObject(c.Character.ObjectId), c);
    }

    TemplateData Template(CharacterData ch) => _data.TemplateFor(ch.Race, ch.ClassId);

    /// <summary>An NPC or a player in the world; the colour is the level difference for an attackable NPC.</summary>
    bool Target(CharacterData me, int id, out int color)
    {
        color = 0;
        NpcData npc = _data.Npcs.Find(n => n.ObjectId == id);
        if (npc != null)
        {
            if (npc.Attackable) color = me.Level - npc.Level;
            return true;
        }
        foreach (var o in InWorld())
            if (o.Character.ObjectId == id) return true;
        return false;
    }

    /// <summary>0x49: S text, D channel, and for channel 2 (tell) S target. A tell goes to the target and the sender.</summary>
    void Say(Connection c, string text, int channel, PacketReader r)
    {
        CharacterData me = c.Character;
        byte[] line = Messages.CreatureSay(me.ObjectId, channel, me.Name, text);
        if (channel != 2) { Broadcast(line); return; }
        string to = r.ReadS();
        foreach (var o in InWorld())
            if (string.Equals(o.Character.Name, to, StringComparison.OrdinalIgnoreCase))
            {
                o.Send(line);
                if (o != c) c.Send(line);
                return;
            }
        c.Send(Messages.ActionFail());
    }

    /// <summary>Sends to every character in the world, except one connection if given.</summary>
    void Broadcast(byte[] body, Connection except = null)
    {
        foreach (var o in InWorld())
            if (o != except) o.Send(body);
    }
}
