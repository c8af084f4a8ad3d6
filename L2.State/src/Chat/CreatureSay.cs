/*
 * Parses a creature speech packet into a ChatLine and adds it to the chat log. Type 11 lines have
 * no speaker name; with a positive message id, their text comes from a system message template.
 * Other lines with a positive id use an NPC string template. Otherwise the text is read directly.
 * A read failure is logged and the line is dropped.
 */
using System.Collections.Generic;
using L2.Net.Wire;

namespace L2.State.Chat
{
    internal static class CreatureSay
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            try
            {
                var l = new ChatLine { ObjectId = r.ReadD(), Type = r.ReadD() };
                bool special = l.Type == 11;
                if (special) { r.ReadD(); l.Name = ""; } else l.Name = r.ReadS();
                int smId = r.ReadD();
                if (special && smId > 0)
                {
                    // Every remaining string becomes a template parameter. Reading stops when
                    // fewer than two bytes are left.
                    var p = new List<string>();
                    while (r.Remaining >= 2) p.Add(r.ReadS());
                    l.Text = L2.Data.L2text.Names.SysMsg(smId, p);
                }
                else if (smId > 0)
                {
                    var p = new List<string>();
                    while (r.Remaining >= 2) p.Add(r.ReadS());
                    l.Text = L2.Data.L2text.NpcStrings.Text(smId, p);
                    // If no template is found, the line still shows the id and the raw parameters.
                    if (l.Text == "") l.Text = $"（NPC 讯息 {smId}）" + (p.Count > 0 ? " " + string.Join(" ", p) : "");
                }
                else l.Text = r.Remaining >= 2 ? r.ReadS() : "";
                s.Chat.AddLine(l);
            }
            catch (System.Exception e) { s.Log($"[讲话] 读不出：{e.Message}"); }
        }
    }
}
