/*
 * Handles the server's create and delete results and the selected-character packet, and builds the
 * create, template, list and delete requests. Result handlers only log and raise LobbyState
 * events; none of them edits Characters. CharSelected fills a CharSlot, stores it as
 * Lobby.Selected, raises CharacterSelected and then sends EnterWorld at once.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Lobby
{
    /// <summary>建角 / 删角 的结果包。</summary>
    internal static class CharCreateResult
    {
        public static void Ok(PacketReader r, GameSession s)
        {
            // 不要用列表长度判定：重拉可能滞后或与删角事件交错。
            s.Log("建角成功");
            s.Lobby.RaiseCreated();
        }

        public static void Fail(PacketReader r, GameSession s)
        {
            // The same code goes to CreateFailText for the log and unchanged to CreateFailed;
            // codes outside 1–6 log the generic failure text.
            int why = r.ReadD();          // 失败原因
            s.Log("建角失败：" + LobbyState.CreateFailText(why));
            s.Lobby.RaiseCreateFailed(why);
        }

        public static void DeleteOk(PacketReader r, GameSession s)
        {
            // No local entry is removed here.
            s.Log("删角成功");            // 列表随后由 CharSelectionInfo 重收
        }

        public static void DeleteFail(PacketReader r, GameSession s)
        {
            int why = r.ReadD();
            // Logged as the raw number, unlike create failures, which go through CreateFailText.
            s.Log("删角失败：" + why);
            s.Lobby.RaiseDeleteFailed(why);
        }
    }

    public static class CreateRequests
    {
        /// <summary>CharacterCreate(0x0C)：name race sex classId，其后 6 个 D 填 0，
        /// 再跟发型 / 发色 / 脸型。</summary>
        public static void Create(GameSession s, string name, int race, bool female,
                                  int classId, int hairStyle, int hairColor, int face)
        {
            s.Net.Send(new PacketWriter().C(0x0C)
                .S(name)
                .D(race)
                .D(female ? 1 : 0)
                .D(classId)
                .D(0).D(0).D(0).D(0).D(0).D(0)
                .D(hairStyle).D(hairColor).D(face)
                .ToArray());
        }

        /// <summary>请求建角模板（0x13）。</summary>
        public static void Templates(GameSession s) => s.Net.Send(new byte[] { 0x13 });

        /// <summary>Ex 0x36：请服务端重推角色列表。</summary>
        public static void RequestList(GameSession s)
            => s.Net.Send(new PacketWriter().C(0xD0).H(0x36).ToArray());

        public static void Delete(GameSession s, int slot)
            => s.Net.Send(new PacketWriter().C(0x0D).D(slot).ToArray());
    }

    /// <summary>CharSelected：选中角色。只落最小子集(名 / objId / 性别 /
    /// 种族 / 职业 / 坐标)，随后发 EnterWorld。</summary>
    internal static class CharSelected
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            string name = r.ReadS();
            int objId = r.ReadD();
            // 已在列表里的角色沿用原槽位信息。
            CharSlot slot = s.Lobby.Characters.Find(c => c.ObjectId == objId);
            // A new slot is not added to Characters, and for an existing slot the name read above
            // is not written over its listed Name.
            if (slot == null) slot = new CharSlot { Name = name, ObjectId = objId };
            r.ReadS(); r.ReadD(); r.ReadD(); r.ReadD();   // title + 3 个不用的 D
            slot.Sex = r.ReadD();
            slot.Race = r.ReadD();
            slot.ClassId = r.ReadD();
            // Unused D between class and coordinates, at the same spot CharSelectionInfo skips
            // one.
            r.ReadD();
            slot.X = r.ReadD(); slot.Y = r.ReadD(); slot.Z = r.ReadD();

            // Must come before RaiseSelected, which passes Selected to the event.
            s.Lobby.Selected = slot;
            s.Log($"选中角色：{slot.Name} @({slot.X},{slot.Y},{slot.Z})");
            s.Lobby.RaiseSelected();

            // Runs after the CharacterSelected handlers have returned.
            LobbyRequests.EnterWorld(s);   // CharSelected 收到后立刻发 EnterWorld
        }
    }
}
