// RequestBypassToServer 0x23 / RequestLinkHtml 0x22.
using System;
using L2.Net.Wire;

namespace L2.State.Npc;

public static class NpcRequests
{
    /// <summary>A dialog link's command: a <c>bypass …</c> link goes out as <c>RequestBypassToServer</c> 0x23
    /// with the text after <c>bypass</c> and an optional <c>-h</c>, a <c>link …</c> one as <c>RequestLinkHtml</c>
    /// 0x22; anything else is only logged.</summary>
    public static void Click(GameSession s, string action)
    {
        if (string.IsNullOrEmpty(action)) return;
        action = action.Trim();
        if (action.StartsWith("bypass", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "bypass -h npc_1_Chat 2" sends "npc_1_Chat 2". The prefix match ignores
            // case.
            var cmd = action.Substring("bypass".Length).Trim();
            if (cmd.StartsWith("-h", StringComparison.OrdinalIgnoreCase)) cmd = cmd.Substring(2).Trim();
            // A bare "bypass" or "bypass -h" sends nothing.
            if (cmd.Length == 0) return;
            s.Log($"对话指令 → bypass「{cmd}」");
            s.Net.Send(new PacketWriter().C(0x23).S(cmd).ToArray());
        }
        else if (action.StartsWith("link", StringComparison.OrdinalIgnoreCase))
        {
            // An empty link text is still sent, unlike an empty bypass.
            var link = action.Substring(4).Trim();
            s.Log($"对话指令 → link「{link}」");
            s.Net.Send(new PacketWriter().C(0x22).S(link).ToArray());
        }
        else s.Log($"对话指令认不得：「{action}」");
    }
}
