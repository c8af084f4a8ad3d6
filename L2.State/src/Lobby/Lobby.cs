/*
 * Holds the character list and lobby events and sends the select and enter-world packets.
 * CharSelectionInfo.Handle rebuilds Characters from scratch on every list packet, reading one
 * fixed-order record per character, and raises ListChanged once at the end. Packet handlers raise
 * the LobbyState events through its internal Raise methods, and CreateFailText turns
 * create-failure codes into text.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Lobby
{
    /// <summary>大厅角色列表里的一项：槽位号 / 名字 / 等级 / HP·MP / 职业·种族·性别 /
    /// 坐标 / 外观 / 装备 / 删除倒计时。</summary>
    public sealed class CharSlot
    {
        /// <summary>
        /// Taken from the record's position in the last list packet.
        /// </summary>
        public int Slot;              // 0 起始
        public string Name;
        public int ObjectId;
        public int Sex;               // 0 男 1 女
        public int Race;              // CharRace
        public int BaseClass;         // 转职前
        public int ClassId;           // 当前
        public int Level;
        public int X, Y, Z;
        public int HairStyle, HairColor, Face;
        public double Hp, Mp;         // 当前
        public double MaxHp, MaxMp;
        public long Exp;
        public int DeleteSeconds;     // 删除倒计时
        public bool LastUsed;         // 上次登录角色
        /// <summary>角色列表包里 26 格装备的道具号。</summary>
        public readonly int[] Paperdoll = new int[26];
        /// <summary>
        /// Read as a single byte.
        /// </summary>
        public int WeaponEnchant;     // 武器强化值
        public override string ToString() => $"{Name} Lv{Level} 职业{ClassId} @({X},{Y},{Z})";
    }

    public sealed class LobbyState
    {
        public readonly List<CharSlot> Characters = new();
        public int MaxCharacters;
        /// <summary>
        /// Can be a CharSlot that is not in Characters when CharSelected names a character missing
        /// from the list.
        /// </summary>
        public CharSlot Selected;     // CharSelected 包落地的那一个

        /// <summary>角色列表(CharSelectionInfo)收到后触发；读者取最新状态即可。</summary>
        public event Action ListChanged;

        /// <summary>CharSelected 收到：选中角色，紧接着发 EnterWorld。</summary>
        public event Action<CharSlot> CharacterSelected;

        internal void RaiseList() => ListChanged?.Invoke();
        /// <summary>
        /// Handlers receive whatever Selected holds at the moment of raising.
        /// </summary>
        internal void RaiseSelected() => CharacterSelected?.Invoke(Selected);

        /// <summary>建角成功。列表由 <see cref="ListChanged"/> 自己刷新。</summary>
        public event Action Created;
        /// <summary>建角失败，参数为失败原因（见 <see cref="CreateFailText"/>）。</summary>
        public event Action<int> CreateFailed;
        /// <summary>删角失败；列表随后由 CharSelectionInfo 重收，无需客户端本地删条。</summary>
        public event Action<int> DeleteFailed;

        internal void RaiseCreated() => Created?.Invoke();
        internal void RaiseCreateFailed(int why) => CreateFailed?.Invoke(why);
        internal void RaiseDeleteFailed(int why) => DeleteFailed?.Invoke(why);

        /// <summary>
        /// Codes 1 to 6 each get their own text; any other value, including 0 or a negative number,
        /// falls to the generic failure text.
        /// </summary>
        public static string CreateFailText(int why) => why switch
        {
            1 => "角色已满，请先删掉一个",
            2 => "这个名字已经有人用了",
            3 => "名字太长（最多 16 个字）",
            4 => "名字不合规定",
            5 => "这个服务器不能建角色",
            6 => "这个服务器不能建新角色",
            _ => "建角失败",
        };
    }

    /// <summary>CharSelectionInfo：整张角色列表。</summary>
    internal static class CharSelectionInfo
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            LobbyState lobby = s.Lobby;
            // Clearing first makes the list match only the latest packet; a packet with n = 0
            // leaves it empty.
            lobby.Characters.Clear();
            int n = r.ReadD();
            lobby.MaxCharacters = r.ReadD();
            // One unused byte between the header and the first record.
            r.ReadC();
            for (int i = 0; i < n; i++)
            {
                // Slot is the loop index, so the first record gets 0.
                var c = new CharSlot { Slot = i, Name = r.ReadS(), ObjectId = r.ReadD() };
                r.ReadS(); r.ReadD(); r.ReadD(); r.ReadD();
                c.Sex = r.ReadD();
                c.Race = r.ReadD();
                c.BaseClass = r.ReadD();
                r.ReadD();
                c.X = r.ReadD(); c.Y = r.ReadD(); c.Z = r.ReadD();
                // HP and MP arrive as F values.
                c.Hp = r.ReadF(); c.Mp = r.ReadF();
                r.ReadD();
                c.Exp = r.ReadQ();
                r.ReadF();
                c.Level = r.ReadD();
                // 40 bytes between level and the paperdoll are skipped; these skip counts must
                // match the record size, or every later character is read from the wrong offset.
                r.Skip(40);
                for (int k = 0; k < 26; k++) c.Paperdoll[k] = r.ReadD();
                c.HairStyle = r.ReadD(); c.HairColor = r.ReadD(); c.Face = r.ReadD();
                c.MaxHp = r.ReadF(); c.MaxMp = r.ReadF();
                c.DeleteSeconds = r.ReadD();
                c.ClassId = r.ReadD();
                c.LastUsed = r.ReadD() != 0;
                c.WeaponEnchant = r.ReadC();
                // 44 trailing bytes end each record.
                r.Skip(44);
                lobby.Characters.Add(c);
            }
            s.Log($"角色列表：{n} 个");
            // Raised once for the whole list, not per character.
            lobby.RaiseList();
        }
    }

    public static class LobbyRequests
    {
        /// <summary>CharacterSelect(0x12) —— index + 保留字段。</summary>
        public static void SelectCharacter(GameSession s, int slot)
        {
            // The slot is followed by one zero H and three zero D values.
            s.Net.Send(new PacketWriter().C(0x12).D(slot).H(0).D(0).D(0).D(0).ToArray());
        }

        /// <summary>EnterWorld(0x11) —— 104 字节占位，没有语义字段。</summary>
        public static void EnterWorld(GameSession s)
        {
            // The opcode is followed by 104 zero bytes.
            s.Net.Send(new PacketWriter().C(0x11).Zero(104).ToArray());
        }
    }
}
