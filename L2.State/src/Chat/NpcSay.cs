/*
 * Parses NPC speech into a ChatLine for the chat log. The speaker name comes from the NPC name
 * table. If that gives nothing, it falls back to the name of the world object with the same object
 * id. A message id of -1 means literal text follows. Any other id selects an NPC string template.
 * Read errors are logged.
 */
using System.Collections.Generic;
using L2.Net.Wire;
using L2.State.Objects;

namespace L2.State.Chat
{
    internal static class NpcSay
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            try
            {
                var l = new ChatLine { ObjectId = r.ReadD(), Type = r.ReadD() };
                // The sent value is offset before lookup. Example: 1000123 looks up NPC name 123.
                int npcStringId = r.ReadD() - 1000000;
                int smId = r.ReadD();

                l.Name = L2.Data.L2text.Names.Npc(npcStringId);
                if (string.IsNullOrEmpty(l.Name) && s.World.All.TryGetValue(l.ObjectId, out WorldObject o))
                    l.Name = o.Name;

                // A message id of -1 with no bytes left yields an empty line rather than a failed
                // read.
                if (smId == -1) l.Text = r.Remaining >= 2 ? r.ReadS() : "";
                else
                {
                    var p = new List<string>();
                    while (r.Remaining >= 2) p.Add(r.ReadS());
                    l.Text = L2.Data.L2text.NpcStrings.Text(smId, p);
                    if (l.Text == "") l.Text = $"（NPC 讯息 {smId}）" + (p.Count > 0 ? " " + string.Join(" ", p) : "");
                }
                s.Chat.AddLine(l);
            }
            catch (System.Exception e) { s.Log($"[NPC 讲话] 读不出：{e.Message}"); }
        }
    }
}
