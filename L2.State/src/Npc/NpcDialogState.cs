using System;

namespace L2.State.Npc;

/// <summary>The last NPC html shown. The meat of a dialog is its bypass links: <c>bypass -h …</c> is
/// handed right back as a RequestBypassToServer, and the server answers with the next page. So a
/// player can navigate dialogs from the shell: read the page, click a link.</summary>
public sealed class NpcDialogState
{
    public string Html = "";
    public int NpcObjectId;
    public event Action? Opened;

    internal void Open(int npc, string html)
    {
        // A null html is stored as empty, so readers of Html never see null.
        NpcObjectId = npc; Html = html ?? "";
        // Opened fires even when the same NPC reopens the same page.
        Opened?.Invoke();
    }
}
