/*
 * Mirrors the mail contact list. Two extended-packet handlers update Names and raise Changed: one
 * for a single add result and one for the full list. PostContactRequests send add, remove and list
 * requests as subcodes under opcode 208. Register has to run before these packets arrive, or they
 * are not applied.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Friends;

/// <summary>邮箱常用联系人（Ex 0xD2/0xD3）。</summary>
public sealed class PostContactState
{
    public readonly List<string> Names = new();

    /// <summary>
    /// Records the latest add attempt, including failed ones.
    /// </summary>
    public string LastAdded;
    public bool LastAddOk;

    public event Action? Changed;
    internal void Raise() => Changed?.Invoke();
}

internal static class PostContactPackets
{
    public static void Register(GameSession s)
    {
        var net = s.Net;
        PostContactState st = s.Contacts;

        net.RegisterEx(0xD2, r =>
        {
            st.LastAdded = r.ReadS();
            st.LastAddOk = r.ReadD() != 0;
            // Only successful adds are appended, and a name already in the list is not added
            // twice.
            if (st.LastAddOk && !st.Names.Contains(st.LastAdded))
            {
                st.Names.Add(st.LastAdded);
            }
            st.Raise();
        });

        net.RegisterEx(0xD3, r =>
        {
            int n = r.ReadD();
            st.Names.Clear();
            // The list is cleared first and then filled by count, stopping if fewer than 2 bytes
            // remain.
            for (int i = 0; i < n && r.Remaining >= 2; i++)
            {
                st.Names.Add(r.ReadS());
            }
            st.Raise();
        });
    }
}

public static class PostContactRequests
{
    public static void Add(GameSession s, string name)
    {
        s.Net.Send(new PacketWriter().C(208).H(0x84).S(name).ToArray());
    }

    public static void Remove(GameSession s, string name)
    {
        s.Net.Send(new PacketWriter().C(208).H(0x85).S(name).ToArray());
    }

    public static void List(GameSession s)
    {
        s.Net.Send(new PacketWriter().C(208).H(0x86).ToArray());
    }
}
