// NpcHtmlMessage and TutorialShowHtml.
using L2.Net.Wire;

namespace L2.State.Npc;

/// <summary>
/// Passes NPC html pages to NpcDialogState, which replaces the last page and fires Opened.
/// </summary>
internal static class NpcHtml
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int npc = r.ReadD();
        string html = r.ReadS();
        // Only the page length is logged, not the html itself.
        s.Log($"对话页：NPC {npc}（{html.Length} 字）");
        s.Npc.Open(npc, html);
    }
    // TutorialShowHtml: no NPC.
    public static void Tutorial(PacketReader r, GameSession s) => s.Npc.Open(0, r.ReadS());
}
