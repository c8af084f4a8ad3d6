/*
 * An immediate-mode mail window that is redrawn each frame through Draw. It reads mail data only
 * from the MailState passed in and keeps just UI state of its own: the tab, the scroll row, the
 * compose draft, the attachment picker and the armed delete. Every mail action goes out through
 * the public callbacks. Draw chooses one view per frame: the opened message when st.Open is set,
 * or else the inbox or outbox list. Otherwise it shows the compose page, which hands its whole
 * area to the attachment picker while _picking is true.
 */
using System;
using System.Collections.Generic;
using L2.State.Items;
using L2.State.Mail;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 邮箱 —— 三个页签（收 / 寄 / 写）和一封打开的信读信态。
    /// </summary>
    public sealed class MailWnd
    {
        /// <summary>
        /// Show sets this and the close button clears it. While it is false, Draw draws nothing.
        /// </summary>
        public bool Open;
        public Rect ScreenRect;

        /// <summary>
        /// OnBack fires on close, on the Return button and just before a reply. OnAttachable fires
        /// when the compose tab or the attachment picker is opened.
        /// </summary>
        public Action OnInbox, OnOutbox, OnAttachable, OnBack;
        /// <summary>
        /// From a list click, sent is true only when the outbox tab is showing.
        /// </summary>
        public Action<bool, int> OnRead;                  // sent, id
        public Action<int> OnTake;
        public Action<int> OnReject, OnCancel;
        /// <summary>
        /// Receives the message's Sent flag and Id, but only after the second press on Delete.
        /// </summary>
        public Action<bool, int> OnDelete;
        public SendFn OnSend;                             // → 错误消息，null 是寄出去了

        /// <summary>
        /// The items are the draft's (objId, count) pairs. adena is the parsed amount text, which
        /// is 0 when it does not parse. The return value goes into _err, so a null return also
        /// clears an earlier error.
        /// </summary>
        public delegate string SendFn(string to, string subject, string text,
                                      List<(int objId, long count)> items, bool cod, long adena);

        /// <summary>
        /// The compose page draws this many slots, and the picker opens only from the first empty
        /// one. So once all slots are full, no more attachments can be added.
        /// </summary>
        private const int MaxAtt = 8;

        private int _tab;                 // 0 收件 1 寄件 2 写
        /// <summary>
        /// One scroll index serves both the list (first visible message) and the picker (first
        /// visible cell row). It is clamped on each draw, so a stray decrement or increment is
        /// corrected on the next frame.
        /// </summary>
        private int _row;

        // 写信草稿
        private string _to = "", _subj = "", _text = "";
        private readonly List<Att> _att = new List<Att>();
        /// <summary>
        /// Quantity text for the picked item. Picking an item prefills it with the full stack
        /// count.
        /// </summary>
        private string _cnt = "";
        private bool _picking;
        /// <summary>
        /// The object id of the highlighted picker item, reset to 0 whenever the picker opens.
        /// </summary>
        private int _pickObj;
        private string _err;
        private string _adena = "";
        private bool _cod;

        /// <summary>
        /// Scroll offset of the opened message's text area.
        /// </summary>
        private Vector2 _scroll;

        // 回覆：填好收件人，主题加 Re: 开头，切到写信页
        public void Reply(string to, string subject)
        {
            // Only a subject without the prefix gains it: "Hello" becomes "Re: Hello", and "Re:
            // Hello" stays the same. Attachments and the payment flag are cleared, so a reply
            // starts with no items.
            _tab = 2; _to = to; _subj = subject.StartsWith("Re:") ? subject : "Re: " + subject;
            _text = ""; _att.Clear(); _cod = false; _err = null;
        }

        public void Show(int tab)
        {
            // The draft fields are left alone, so reopening on the compose tab shows the earlier
            // draft.
            Open = true; _tab = tab; _row = 0; _picking = false; _err = null;
        }

        public void Draw(MailState st)
        {
            // Reset first, so a frame that draws nothing reports a zero rect.
            ScreenRect = Rect.zero;
            if (!Open || st == null) return;

            // 垫一块深色底
            float planeW = Screen.width / L2Gui.S;
            // Width is measured in unscaled units. Example: a 1920-pixel screen with S of 2 gives
            // planeW 960, so x = 960/2 − 150 = 330. Narrow screens clamp x at 0.
            Rect frame = L2Gui.Place("邮件箱", new Rect(Mathf.Max(0f, planeW / 2f - 150f), 40f, 300f, 380f));
            L2Gui.Fill(new Rect(frame.x + 3f, frame.y + 3f, frame.width - 6f, frame.height - 6f), new Color(0.07f, 0.07f, 0.08f, 1f));

            var r = L2Gui.Window(frame, "邮件箱", out bool close);
            ScreenRect = L2Gui.Scr(frame);
            // Every text field in this window uses a key that starts with the string passed to
            // TextBox.Release here.
            if (close) { Open = false; OnBack?.Invoke(); TextBox.Release("邮件."); return; }

            // 读信时一页把整块占掉，不画三个页签
            if (st.Open != null) { DrawBody(r, st.Open); return; }

            // The three tabs split the width minus the two 4-unit gaps between them.
            float tabW = (r.width - 8f) / 3f;
            // The unread count is shown only when it is positive, for example "收件箱(3)".
            if (L2Gui.Tab(new Rect(r.x, r.y, tabW, 20f), st.UnreadCount > 0 ? $"收件箱({st.UnreadCount})" : "收件箱", _tab == 0))        { _tab = 0; _row = 0; OnInbox?.Invoke(); }
            if (L2Gui.Tab(new Rect(r.x + tabW + 4f, r.y, tabW, 20f), "寄件箱", _tab == 1)) { _tab = 1; _row = 0; OnOutbox?.Invoke(); }
            // Unlike the other two tabs, this keeps _row and asks for the attachable list.
            if (L2Gui.Tab(new Rect(r.x + 2 * (tabW + 4f), r.y, tabW, 20f), "写信", _tab == 2))       { _tab = 2; OnAttachable?.Invoke(); }
            Rect body = new Rect(r.x, r.y + 24f, r.width, r.height - 24f);

            if (_tab == 2) { DrawWrite(body, st); return; }
            DrawList(body, _tab == 0 ? st.Inbox : st.Outbox, _tab == 1);
        }

        // ── 三个页签 ──

        private void DrawList(Rect c, List<MailHeader> list, bool sent)
        {
            Rect box = new Rect(c.x, c.y, c.width, c.height - 4f);
            L2Gui.Nine(box, "GroupBox.GroupBox_DF", 3f);

            if (list.Count == 0)
            {
                L2Gui.Center(new Rect(box.x, box.y + 40f, box.width, 16f), "没有信", L2Gui.TextGray);
                return;
            }
            // Each row takes 34 units. With a box 300 high, (300−4)/34 gives 8 rows. With 12
            // messages, _row is clamped to 0..4, so the last screen stays full.
            int rows = (int)((box.height - 4f) / 34f);
            _row = Mathf.Clamp(_row, 0, Mathf.Max(0, list.Count - rows));

            for (int i = 0; i < rows && _row + i < list.Count; i++)
            {
                var m = list[_row + i];
                Rect row = new Rect(box.x + 3f, box.y + 2f + i * 34f, box.width - 22f, 32f);
                // Unread rows are more opaque and get a gold bar on the left.
                L2Gui.Fill(row, new Color(0.12f, 0.11f, 0.09f, m.Unread ? 0.85f : 0.45f));
                if (m.Unread) L2Gui.Fill(new Rect(row.x, row.y, 3f, row.height), new Color(0.95f, 0.80f, 0.40f));

                string tag = (m.HasAttach ? "［附件］" : "") + (m.Cod ? "［付款］" : "") + (m.Returned ? "（退回）" : "");
                L2Gui.Label(new Rect(row.x + 6f, row.y + 2f, row.width - 60f, 14f), m.Subject, m.Unread ? L2Gui.TextWhite : L2Gui.TextGray);
                L2Gui.Label(new Rect(row.x + 6f, row.y + 16f, row.width - 60f, 14f),
                    (sent ? "给 " : "") + (m.BySystem ? "系统" : m.Other) + " " + tag, L2Gui.TextGray);
                // 剩多久到期
                L2Gui.Label(new Rect(row.xMax - 54f, row.y + 9f, 54f, 14f), Days(m.ExpireSec), L2Gui.TextGray);

                // A click also disarms any pending delete. The window shows the message body only
                // once the caller fills st.Open.
                if (L2Gui.Hit(L2Gui.Scr(row)))
                {
                    _delArm = 0;
                    OnRead?.Invoke(sent, m.Id);
                }
            }

            if (list.Count > rows)
            {
                if (L2Gui.Button(new Rect(box.xMax - 17f, box.y + 2f, 15f, 15f), "▲")) _row--;
                if (L2Gui.Button(new Rect(box.xMax - 17f, box.yMax - 17f, 15f, 15f), "▼")) _row++;
            }
        }

        private static string Days(int sec)
        {
            if (sec <= 0) return "";
            // Under an hour it shows minutes, at least 1: 90 s gives 剩1分. Under a day it shows
            // hours: 7200 gives 剩2时. Otherwise it shows days: 200000 gives 剩2天. Zero or negative
            // shows nothing.
            if (sec < 86_400) return sec < 3600 ? $"剩{Mathf.Max(1, sec / 60)}分" : $"剩{sec / 3600}时";
            return $"剩{sec / 86_400}天";
        }

        // ── 打开一封信 ──

        public System.Func<int, string> ItemName = _ => "";

        // 删除要按两下——点一下可就没了
        private int _delArm;

        private void DrawBody(Rect c, MailBody b)
        {
            float y = c.y;
            // 寄件人 / 主题
            L2Gui.Label(new Rect(c.x + 2f, y, c.width, 14f), (b.Sent ? "收件人：" : "寄件人：") + (b.BySystem ? "系统" : b.Other), L2Gui.TextGold);
            y += 16f;
            L2Gui.Label(new Rect(c.x + 2f, y, c.width, 14f), "主题：" + b.Subject, L2Gui.TextWhite);
            y += 18f;

            // 正文——太长了滚，别把附件和按钮挤出去
            Rect textBox = new Rect(c.x, y, c.width, 150f);
            L2Gui.Nine(textBox, "GroupBox.GroupBox_DF", 3f);
            // Raw GUI calls are made here, so the font is scaled by L2Gui.S and the text area is
            // converted to screen coordinates.
            var ts = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = Mathf.RoundToInt(11 * L2Gui.S) };
            ts.normal.textColor = L2Gui.TextWhite;
            Rect textArea = L2Gui.Scr(new Rect(textBox.x + 4f, textBox.y + 4f, textBox.width - 8f, textBox.height - 8f));
            // The height is measured 20 units narrower to leave room for the scrollbar. The scroll
            // content is at least as tall as the view.
            float th = ts.CalcHeight(new GUIContent(b.Content), textArea.width - 20f);
            _scroll = GUI.BeginScrollView(textArea, _scroll, new Rect(0, 0, textArea.width - 20f, Mathf.Max(th, textArea.height)));
            GUI.Label(new Rect(0, 0, textArea.width - 20f, th), b.Content, ts);
            GUI.EndScrollView();
            y = textBox.yMax + 4f;

            // 附件 / 付款要求
            if (b.Items.Count > 0)
            {
                L2Gui.Label(new Rect(c.x + 2f, y, c.width, 14f), "附件" + (b.Cod ? $"（要付 {b.ReqAdena:N0} 金币）" : ""),
                    b.Cod ? new Color(1f, 0.75f, 0.40f) : L2Gui.TextGray);
                y += 16f;
                for (int i = 0; i < b.Items.Count; i++)
                {
                    var it = b.Items[i];
                    // Attachments are laid out in one row, 35 units apart.
                    Rect cell = new Rect(c.x + i * 35f, y, 33f, 33f);
                    L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), it.Count, it.Enchant);
                    L2Gui.TipSource(cell, ItemName(it.ItemId), it.Count > 1 ? "数量 " + it.Count : "");
                }
                y += 38f;
            }
            else if (!b.HasAttach && b.ReqAdena > 0) { L2Gui.Label(new Rect(c.x + 2f, y, c.width, 14f), $"要付 {b.ReqAdena:N0} 金币", L2Gui.TextGray); y += 16f; }

            // The bottom bar has four equal slots with 4-unit gaps. Delete is always in the fourth
            // slot, and the middle slots depend on the message.
            float by = c.yMax - 28f;
            float bw = (c.width - 12f) / 4f;

            if (L2Gui.Button(new Rect(c.x, by, bw, 24f), "返回")) { _delArm = 0; OnBack?.Invoke(); }

            // 删信
            bool arm = _delArm == b.Id;
            // Delete takes two presses. The first press stores this message's id. A second press
            // on the same message deletes it. Return, or clicking a list row, disarms it.
            if (L2Gui.Button(new Rect(c.x + 3f * (bw + 4f), by, bw, 24f), arm ? "确定删除" : "删除"))
            {
                if (arm) { OnDelete?.Invoke(b.Sent, b.Id); _delArm = 0; }
                else _delArm = b.Id;
            }

            // For sent mail, Cancel appears only while the message still carries items.
            if (b.Sent)
            {
                // 还带着附件的才能取消
                if (b.Items.Count > 0 && L2Gui.Button(new Rect(c.x + bw + 4f, by, bw * 2 + 4f, 24f), "取消寄送")) OnCancel?.Invoke(b.Id);
            }
            else
            {
                if (b.Items.Count > 0)
                {
                    // With payment required, the same button reads as pay-and-take.
                    if (L2Gui.Button(new Rect(c.x + bw + 4f, by, bw, 24f), b.Cod ? "付款收取" : "收取附件")) OnTake?.Invoke(b.Id);
                }
                // Rejecting is offered only for mail with items from a player, not from the
                // system.
                if (b.Items.Count > 0 && !b.BySystem)
                {
                    if (L2Gui.Button(new Rect(c.x + 2f * (bw + 4f), by, bw, 24f), "退回")) OnReject?.Invoke(b.Id);
                }
                // 回信 = 收件人填好的写信页
                if (b.Items.Count == 0 && !b.BySystem && L2Gui.Button(new Rect(c.x + bw + 4f, by, bw * 2 + 4f, 24f), "回信"))
                {
                    // The sender and subject are copied before OnBack fires. Reply then fills the
                    // compose tab from them.
                    var to = b.Other; var subj = b.Subject;
                    OnBack?.Invoke();
                    Reply(to, subj);
                }
            }
        }

        // ── 写信页 ──

        private void DrawWrite(Rect c, MailState st)
        {
            // While picking, the picker replaces the whole compose page.
            if (_picking) { DrawPick(c, st); return; }

            float y = c.y;
            L2Gui.Label(new Rect(c.x + 2f, y + 2f, 50f, 14f), "收件人", L2Gui.TextGray);
            _to = TextBox.Draw(new Rect(c.x + 50f, y, c.width - 50f, 18f), "邮件.收件人", _to, 16);
            y += 22f;
            L2Gui.Label(new Rect(c.x + 2f, y + 2f, 50f, 14f), "主题", L2Gui.TextGray);
            _subj = TextBox.Draw(new Rect(c.x + 50f, y, c.width - 50f, 18f), "邮件.主题", _subj, 128);
            y += 22f;
            _text = TextBox.DrawArea(new Rect(c.x, y, c.width, 104f), "邮件.内容", _text, 512);
            y += 108f;

            // 附件栏
            L2Gui.Label(new Rect(c.x + 2f, y, c.width, 14f), $"附件 {_att.Count}/{MaxAtt}（点格子拿掉）", L2Gui.TextGray);
            y += 16f;
            // Filled slots remove their item when clicked. The loop breaks right after a removal
            // because the later indices have shifted.
            for (int i = 0; i < MaxAtt; i++)
            {
                Rect cell = new Rect(c.x + i * 35f, y, 33f, 33f);
                L2Gui.Nine(cell, "GroupBox.GroupBox_DF", 3f);
                if (i < _att.Count)
                {
                    var a = _att[i];
                    L2Gui.ItemCell(cell, UiTex.ItemIcon(a.itemId), a.count);
                    if (L2Gui.Hit(L2Gui.Scr(cell))) { _att.RemoveAt(i); break; }
                }
                else if (i == _att.Count && L2Gui.Hit(L2Gui.Scr(cell)))
                {
                    // Only the first empty slot opens the picker. The selection is cleared and a
                    // fresh attachable list is requested.
                    _picking = true; _pickObj = 0;
                    OnAttachable?.Invoke();
                }
            }
            y += 38f;

            // 付款要求
            if (_att.Count > 0)
            {
                // The payment toggle and the amount field appear only when there is at least one
                // attachment.
                if (L2Gui.Tab(new Rect(c.x, y, 88f, 20f), _cod ? "☑付款要求" : "☐付款要求", _cod)) _cod = !_cod;
                if (_cod) _adena = TextBox.Draw(new Rect(c.x + 94f, y + 1f, 100f, 18f), "邮件.金额", _adena, 13, numeric: true);
                if (_cod) L2Gui.Label(new Rect(c.x + 198f, y + 3f, 40f, 14f), "金币", L2Gui.TextGray);
            }
            y += 22f;

            // Postage is 100 plus 1000 per attachment. For example, 3 attachments give 3100.
            long fee = 100 + 1000L * _att.Count;
            L2Gui.Label(new Rect(c.x + 2f, y, c.width, 14f), $"邮资 {fee:N0} 金币" + (_att.Count > 0 ? "（附件要在城里寄）" : ""), L2Gui.TextGray);

            if (_err != null) L2Gui.Label(new Rect(c.x + 2f, y + 14f, c.width, 14f), _err, new Color(1f, 0.45f, 0.40f));

            float by = c.yMax - 28f;
            if (L2Gui.Button(new Rect(c.x, by, 90f, 24f), "寄出"))
            {
                // Commas are stripped, so "1,500" parses as 1500. Text that does not parse leaves
                // adena at 0. The amount is passed whatever _cod is.
                long.TryParse(_adena.Replace(",", "").Trim(), out long adena);
                var items = new List<(int, long)>();
                foreach (var a in _att) items.Add((a.objId, a.count));
                // The draft is left as it is here, whatever the send result.
                _err = OnSend?.Invoke(_to, _subj, _text, items, _cod, adena);
            }
            if (L2Gui.Button(new Rect(c.x + 96f, by, 90f, 24f), "清除")) ClearDraft();
        }

        public void ClearDraft()
        {
            // Resets every draft field, including the picker flag.
            _to = _subj = _text = _adena = ""; _att.Clear(); _cod = false; _err = null; _picking = false;
        }

        // ── 选附件：点格子选中，填好数量后放入 ──

        private void DrawPick(Rect c, MailState st)
        {
            L2Gui.Label(new Rect(c.x + 2f, c.y, c.width, 14f), "挑一件放进信里", L2Gui.TextGray);
            Rect box = new Rect(c.x, c.y + 16f, c.width, 230f);
            L2Gui.Nine(box, "GroupBox.GroupBox_DF", 3f);
            const float cell = 35f;
            // The upper clamp counts cell rows over all of st.Attachable, including items already
            // attached. Example: 20 items in 6 columns make 4 rows. With 6 visible rows, the limit
            // stays at 0.
            int cols = Mathf.Max(1, (int)((box.width - 6f) / cell));
            int rows = (int)((box.height - 6f) / cell);
            _row = Mathf.Clamp(_row, 0, Mathf.Max(0, (st.Attachable.Count + cols - 1) / cols - rows));

            int shown = 0;
            foreach (var it in st.Attachable)
            {
                // Items already in the draft are hidden, so each object can be attached only once.
                bool att = false;
                foreach (var a in _att) if (a.objId == it.ObjectId) att = true;
                if (att) continue;

                // shown counts the items not yet attached. Subtracting _row*cols skips the
                // scrolled-past rows, and the loop stops once a page's worth of cells is drawn.
                int n = shown++ - _row * cols;
                if (n < 0) continue;
                if (n >= cols * rows) break;

                Rect r = new Rect(box.x + 3f + n % cols * cell, box.y + 3f + (n / cols) * cell, 33f, 33f);
                L2Gui.ItemCell(r, UiTex.ItemIcon(it.ItemId), it.Count, it.Enchant, false, _pickObj == it.ObjectId);
                L2Gui.TipSource(r, ItemName(it.ItemId), it.Count > 1 ? "数量 " + it.Count : "");
                if (L2Gui.Hit(L2Gui.Scr(r)))
                {
                    _pickObj = it.ObjectId;
                    // Picking prefills the quantity with the whole stack.
                    _cnt = it.Count.ToString();
                }
            }
            if (st.Attachable.Count == 0)
                L2Gui.Center(new Rect(box.x, box.y + 40f, box.width, 16f), "没有能寄的东西", L2Gui.TextGray);

            if (L2Gui.Button(new Rect(box.xMax - 34f, box.yMax + 2f, 15f, 15f), "▲")) _row--;
            if (L2Gui.Button(new Rect(box.xMax - 17f, box.yMax + 2f, 15f, 15f), "▼")) _row++;

            // 数量——可堆叠才问；不可堆叠的永远是 1
            float y = box.yMax + 22f;
            // The selection is looked up again each frame. If the item has left the list, sel is
            // null and the Put button does nothing.
            var sel = st.Attachable.Find(x => x.ObjectId == _pickObj);
            if (sel != null)
            {
                L2Gui.Label(new Rect(c.x + 2f, y + 2f, c.width - 110f, 14f), ItemName(sel.ItemId), L2Gui.TextWhite);
                if (sel.Count > 1)
                    _cnt = TextBox.Draw(new Rect(c.xMax - 100f, y, 100f, 18f), "邮件.数量", _cnt, 13, numeric: true);
            }

            float by = c.yMax - 28f;
            if (L2Gui.Button(new Rect(c.x, by, 90f, 24f), "放入") && sel != null)
            {
                long n = sel.Count;
                // A stack of 50 with want 0 gives 1, and with want 999 gives 50. Text that does
                // not parse leaves the full stack. Items that do not stack always send their
                // Count.
                if (sel.Count > 1 && long.TryParse(_cnt.Trim(), out long want)) n = System.Math.Max(1, System.Math.Min(want, sel.Count));
                _att.Add(new Att { objId = sel.ObjectId, count = n, itemId = sel.ItemId });
                // Leaving the picker resets _row, since the compose page shares it.
                _picking = false; _row = 0;
            }
            if (L2Gui.Button(new Rect(c.x + 96f, by, 90f, 24f), "取消")) { _picking = false; _row = 0; }
        }

        /// <summary>
        /// The draft entry keeps the object id for sending, the item id for the icon, and the
        /// chosen count.
        /// </summary>
        private sealed class Att { public int objId; public int itemId; public long count; }
    }
}
