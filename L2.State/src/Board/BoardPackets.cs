/*
 * Builds community-board HTML from server packets. Show reads a flag, eight link strings and a
 * body. A zero flag stores the links, fires Hidden and returns. Otherwise, the text before the
 * first backspace in the body decides whether BoardState starts a page, appends to it or finishes
 * it. Done joins the parts into Html, bumps Serial and fires Opened.
 */
using System;
using System.Text;
using L2.Net.Wire;

namespace L2.State.Board
{
    public sealed class BoardState
    {
        public string Html = "";
        public string[] Links = new string[0];
        /// <summary>每組完一頁就加一，叫論壇的分頁才知道該不該重建。</summary>
        public int Serial;

        private readonly StringBuilder _parts = new StringBuilder();

        public event Action Opened, Hidden;

        internal void Begin() => _parts.Clear();
        /// <summary>
        /// Empty parts and the literal text "null" are dropped, so they never appear in the joined
        /// page.
        /// </summary>
        internal void Add(string part) { if (!string.IsNullOrEmpty(part) && part != "null") _parts.Append(part); }
        internal void Done() { Html = _parts.ToString(); Serial++; Opened?.Invoke(); }
        internal void Hide() => Hidden?.Invoke();
    }

    internal static class BoardPackets
    {
        public static void Show(PacketReader r, GameSession s)
        {
            int show = r.ReadC();
            var links = new string[8];
            for (int i = 0; i < 8; i++) links[i] = r.ReadS();
            string body = r.ReadS();
            BoardState b = s.Board;
            b.Links = links;
            if (show == 0) { b.Hide(); return; }

            // With no backspace separator, cmd is empty and the default branch treats the whole
            // body as a complete one-piece page. Example: "102\b<td>" appends "<td>" to the page
            // being built, while "101\b..." first clears any earlier parts.
            int sep = body.IndexOf('\b');
            string cmd = sep >= 0 ? body.Substring(0, sep) : "";
            string html = sep >= 0 ? body.Substring(sep + 1) : body;
            switch (cmd)
            {
                case "101": b.Begin(); b.Add(html); break;
                case "102": b.Add(html); break;
                case "103": b.Add(html); b.Done(); break;
                // For 1002, every backspace left in the text becomes a line break inside a minimal
                // page wrapper.
                case "1002": b.Begin(); b.Add($"<html><body>{html.Replace("\b", "<br>")}</body></html>"); b.Done(); break;
                default: b.Begin(); b.Add(html); b.Done(); break;
            }
        }
    }
}
