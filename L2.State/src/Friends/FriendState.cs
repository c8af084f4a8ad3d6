/*
 * Keeps the friend list and any pending friend invite, fills them from incoming packets, and sends
 * friend requests. Each FriendPackets handler reads one message into s.Friends and then raises
 * Changed, or Said for chat, so listeners can redraw. FriendRequests only write outgoing messages
 * through s.Net; Answer is the only one that also changes local state. Friends are matched by
 * name, ignoring case, not by any id.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Friends;

/// <summary>
/// One friend row. ClassId and Level stay 0 unless the row came from the extended list form.
/// </summary>
public sealed class Friend
{
    public int CharId;
    public int ObjectId;
    public int ClassId;
    public int Level;
    public string Name;
    public bool Online;
}

public sealed class FriendState
{
    /// <summary>
    /// The list handlers replace it wholesale, while One and Status edit it in place. Entries keep
    /// their arrival order.
    /// </summary>
    public readonly List<Friend> List = new();

    /// <summary>邀请者名（非空代表正在收到好友邀请）。</summary>
    public string? InviteFrom;

    /// <summary>
    /// Changed fires after any list or invite update. Said carries the sender name and then the
    /// text.
    /// </summary>
    public event Action? Changed;
    public event Action<string, string>? Said;

    internal void Raise() => Changed?.Invoke();
    internal void RaiseSaid(string from, string text) => Said?.Invoke(from, text);

    /// <summary>
    /// Linear ordinal case-insensitive scan that returns the first match or null. With duplicate
    /// names, later entries are never found.
    /// </summary>
    internal Friend? Find(string name)
    {
        foreach (Friend f in List)
        {
            if (string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return f;
            }
        }
        return null;
    }
}

internal static class FriendPackets
{
    public static void All(PacketReader r, GameSession s) => ReadList(r, s, ext: false);
    public static void AllExt(PacketReader r, GameSession s) => ReadList(r, s, ext: true);

    /// <summary>
    /// The list is cleared after the count is read, so a count of 0 empties it. The loop also stops
    /// when fewer than 8 bytes remain, so a count larger than the payload ends early. When ext is
    /// set, each entry carries two more ints.
    /// </summary>
    private static void ReadList(PacketReader r, GameSession s, bool ext)
    {
        FriendState st = s.Friends;
        int n = r.ReadD();
        st.List.Clear();
        for (int i = 0; i < n && r.Remaining >= 8; i++)
        {
            Friend f = new()
            {
                CharId = r.ReadD(),
                Name = r.ReadS(),
                Online = r.ReadD() != 0,
                ObjectId = r.ReadD(),
            };
            if (ext)
            {
                f.ClassId = r.ReadD();
                f.Level = r.ReadD();
            }
            st.List.Add(f);
        }
        st.Raise();
    }

    public static void One(PacketReader r, GameSession s)
    {
        FriendState st = s.Friends;
        // Any entry with the same name is removed first, so mode 1 replaces it and any other mode
        // deletes it. For example, a non-1 mode for an unknown name changes nothing but still
        // raises Changed.
        int mode = r.ReadD();
        Friend f = new()
        {
            CharId = r.ReadD(),
            Name = r.ReadS(),
            Online = r.ReadD() != 0,
            ObjectId = r.ReadD(),
        };
        Friend? old = st.Find(f.Name);
        if (old != null)
        {
            st.List.Remove(old);
        }
        if (mode == 1)                            // add
        {
            st.List.Add(f);
        }
        st.Raise();
    }

    public static void Status(PacketReader r, GameSession s)
    {
        FriendState st = s.Friends;
        bool online = r.ReadD() != 0;
        string name = r.ReadS();
        // The trailing object id is optional. If it is missing or 0, an online friend keeps the
        // old ObjectId; going offline always sets it to 0.
        int objId = r.Remaining >= 4 ? r.ReadD() : 0;
        Friend? f = st.Find(name);
        // Unknown names are ignored, but Changed still fires below.
        if (f != null)
        {
            f.Online = online;
            f.ObjectId = online ? (objId != 0 ? objId : f.ObjectId) : 0;
        }
        st.Raise();
    }

    public static void Say(PacketReader r, GameSession s)
    {
        // The leading int and first string are read and discarded to reach the sender and text.
        r.ReadD();                                // unk
        r.ReadS();
        string from = r.ReadS();
        string text = r.ReadS();
        s.Friends.RaiseSaid(from, text);
    }

    public static void Ask(PacketReader r, GameSession s)
    {
        // A non-null value marks a pending invite until Answer clears it.
        s.Friends.InviteFrom = r.ReadS();
        s.Friends.Raise();
    }
}

public static class FriendRequests
{
    public static void Invite(GameSession s, string name)
    {
        s.Net.Send(new PacketWriter().C(119).S(name).ToArray());
    }

    public static void Answer(GameSession s, bool yes)
    {
        // The invite is cleared and announced before the reply is sent, so listeners see no
        // pending invite whatever the server answers.
        s.Friends.InviteFrom = null;
        s.Friends.Raise();
        s.Net.Send(new PacketWriter().C(120).D(yes ? 1 : 0).ToArray());
    }

    public static void Delete(GameSession s, string name)
    {
        s.Net.Send(new PacketWriter().C(122).S(name).ToArray());
    }

    public static void Send(GameSession s, string to, string text)
    {
        // The text is written before the recipient name.
        s.Net.Send(new PacketWriter().C(107).S(text).S(to).ToArray());
    }
}
