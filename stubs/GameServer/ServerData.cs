// Stand-in for the game's login and game server: the accounts, characters, templates and NPCs it
// serves, read from data.json and then kept in memory (nothing is written back).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace L2.GameServer;

/// <summary>A game server entry of the login server's list.</summary>
public sealed class ServerInfo
{
    public int Id { get; set; }
    public int Max { get; set; }
}

/// <summary>An item a character carries. Slot is the paperdoll index when worn, -1 in the bag.</summary>
public sealed class ItemData
{
    public int ItemId { get; set; }
    public long Count { get; set; } = 1;
    public int Slot { get; set; } = -1;
    public int BodyPart { get; set; }
    public int Type2 { get; set; }
    public int Enchant { get; set; }
    [JsonIgnore] public int ObjectId;
    public bool Equipped => Slot >= 0;
}

public sealed class SkillData
{
    public int Id { get; set; }
    public int Level { get; set; } = 1;
    public bool Passive { get; set; }
}

/// <summary>The stats of a class: sent as a create template and used for characters of that class.</summary>
public sealed class TemplateData
{
    public int Race { get; set; }
    public int ClassId { get; set; }
    public int Str { get; set; }
    public int Dex { get; set; }
    public int Con { get; set; }
    public int Int { get; set; }
    public int Wit { get; set; }
    public int Men { get; set; }
    public int PAtk { get; set; }
    public int PDef { get; set; }
    public int MAtk { get; set; }
    public int MDef { get; set; }
    public int AtkSpd { get; set; }
    public int CastSpd { get; set; }
    public int Accuracy { get; set; }
    public int Evasion { get; set; }
    public int Critical { get; set; }
    public int RunSpd { get; set; }
    public int WalkSpd { get; set; }
    public double Radius { get; set; }
    public double Height { get; set; }
}

public sealed class CharacterData
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public int Race { get; set; }
    public int Sex { get; set; }
    public int ClassId { get; set; }
    public int BaseClass { get; set; } = -1;
    public int Level { get; set; } = 1;
    public long Exp { get; set; }
    public int Sp { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int Heading { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public int Mp { get; set; }
    public int MaxMp { get; set; }
    public int Cp { get; set; }
    public int MaxCp { get; set; }
    public int HairStyle { get; set; }
    public int HairColor { get; set; }
    public int Face { get; set; }
    public List<ItemData> Items { get; set; } = new();
    public List<SkillData> Skills { get; set; } = new();
    [JsonIgnore] public int ObjectId;
    [JsonIgnore] public string Account = "";
    [JsonIgnore] public int TargetId;
}

public sealed class AccountData
{
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public List<CharacterData> Characters { get; set; } = new();
    /// <summary>Server picked last (0 for none), the current key and the character played last.</summary>
    [JsonIgnore] public int LastServer;
    [JsonIgnore] public int Key;
    [JsonIgnore] public int LastCharacter;
}

/// <summary>What a newly created character starts with.</summary>
public sealed class NewCharacterData
{
    public int Level { get; set; } = 1;
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int MaxHp { get; set; }
    public int MaxMp { get; set; }
    public int MaxCp { get; set; }
    public List<ItemData> Items { get; set; } = new();
    public List<SkillData> Skills { get; set; } = new();
}

public sealed class NpcData
{
    public int NpcId { get; set; }
    public int Level { get; set; } = 1;
    public bool Attackable { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int Heading { get; set; }
    public int RunSpd { get; set; }
    public int WalkSpd { get; set; }
    public double Radius { get; set; }
    public double Height { get; set; }
    public int RHand { get; set; }
    public int LHand { get; set; }
    public int Chest { get; set; }
    [JsonIgnore] public int ObjectId;
}

public sealed class ServerData
{
    public int MaxCharacters { get; set; } = 7;
    public int InventoryLimit { get; set; } = 80;
    public List<ServerInfo> Servers { get; set; } = new();
    public List<AccountData> Accounts { get; set; } = new();
    public List<TemplateData> Templates { get; set; } = new();
    public NewCharacterData NewCharacter { get; set; } = new();
    public List<NpcData> Npcs { get; set; } = new();

    int _nextId = 0x10000000;

    /// <summary>A fresh object id for a character, an item or an NPC.</summary>
    public int NextId() => _nextId++;

    /// <summary>Reads the data file and gives every character, item and NPC its object id.</summary>
    public static ServerData Load(string path)
    {
        var opt = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        var d = JsonSerializer.Deserialize<ServerData>(File.ReadAllText(path), opt);
        foreach (var a in d.Accounts)
            foreach (var c in a.Characters) d.Adopt(c, a.Name);
        foreach (var n in d.Npcs) n.ObjectId = d.NextId();
        return d;
    }

    /// <summary>Gives a character and its items their ids and ties it to the account.</summary>
    public void Adopt(CharacterData c, string account)
    {
        c.ObjectId = NextId();
        c.Account = account;
        if (c.BaseClass < 0) c.BaseClass = c.ClassId;
        foreach (var it in c.Items) it.ObjectId = NextId();
    }

    public AccountData FindAccount(string name) =>
        Accounts.Find(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    public CharacterData FindCharacter(string name)
    {
        foreach (var a in Accounts)
            foreach (var c in a.Characters)
                if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
        return null;
    }

    /// <summary>The template of the class, else the first of the race, else an empty one.</summary>
    public TemplateData TemplateFor(int race, int classId) =>
        Templates.Find(t => t.ClassId == classId)
        ?? Templates.Find(t => t.Race == race)
        ?? new TemplateData { Race = race, ClassId = classId };
}
