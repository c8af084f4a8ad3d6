/*
 * Fills mail state from server packets and builds the mail requests. Inbox and Outbox replace
 * their lists entirely, Received and SentOne build a MailBody and store it as Open, and
 * ChangeState marks or removes headers. Most handlers recompute NewMail from UnreadCount, while
 * Arrived sets it outright; every handler ends by raising Changed, except SentOk, which raises
 * only Sent. Requests go out as extended packets with a sub-ID, and Send checks its input first,
 * returning error text.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Items;

namespace L2.State.Mail
{
    /// <summary>
    /// 邮件(游戏里的「信箱」)。收/发两份概要和正文都由服务器包填入。
    /// 可选尾部字段都做了 Remaining 守卫,缺了就按旧版读,不会错位。
    /// </summary>
    public sealed class MailState
    {
        public readonly List<MailHeader> Inbox = new List<MailHeader>();
        public readonly List<MailHeader> Outbox = new List<MailHeader>();
        public readonly List<InventoryItem> Attachable = new List<InventoryItem>();
        public MailBody Open;            // 当前打开的信(收到/发出)
        public bool NewMail;             // 出现过新信 → 信箱按钮闪
        /// <summary>
        /// Recounted on every read by scanning Inbox.
        /// </summary>
        public int UnreadCount
        {
            get { int n = 0; foreach (var h in Inbox) if (h.Unread) n++; return n; }
        }

        /// <summary>信箱列表或打开的信变化后触发 — 让信箱窗口刷新。</summary>
        public event Action Changed;
        /// <summary>有新信到。</summary>
        public event Action Arrived;
        /// <summary>信寄出成功 → 窗口切回收件箱。</summary>
        public event Action Sent;

        internal void Raise() { Changed?.Invoke(); }
        /// <summary>
        /// NewMail is set before Arrived fires, and Changed follows.
        /// </summary>
        internal void RaiseArrived() { NewMail = true; Arrived?.Invoke(); Raise(); }
        internal void RaiseSent() { Sent?.Invoke(); }

        // 限制
        public const int MaxTo = 16, MaxSubject = 128, MaxText = 512, MaxAttach = 8;
        public const int Fee = 100, FeePerItem = 1000;
    }

    internal static class MailPackets
    {
        public static void Inbox(PacketReader r, GameSession s)
        {
            MailState m = s.Mail;
            r.ReadD();                       // StartMessageId
            int n = r.ReadD();
            m.Inbox.Clear();
            for (int i = 0; i < n; i++)
            {
                var h = new MailHeader
                {
                    Id = r.ReadD(), Subject = r.ReadS(), Other = r.ReadS(),
                    Cod = r.ReadD() != 0, ExpireSec = r.ReadD(), Unread = r.ReadD() != 0
                };
                r.ReadD();                    // Topic
                h.HasAttach = r.ReadD() != 0; h.Returned = r.ReadD() != 0; h.BySystem = r.ReadD() != 0;
                // One trailing unused D per inbox record.
                r.ReadD();
                m.Inbox.Add(h);
            }
            // NewMail follows the unread count, so a list with nothing unread clears a flag set
            // earlier by Arrived.
            m.NewMail = m.UnreadCount > 0;
            m.Raise();
        }

        public static void Outbox(PacketReader r, GameSession s)
        {
            MailState m = s.Mail;
            r.ReadD();
            int n = r.ReadD();
            m.Outbox.Clear();
            for (int i = 0; i < n; i++)
            {
                var h = new MailHeader
                {
                    Id = r.ReadD(), Subject = r.ReadS(), Other = r.ReadS(),
                    Cod = r.ReadD() != 0, ExpireSec = r.ReadD(), Unread = r.ReadD() != 0
                };
                // Outbox records are shorter: one skipped D and the attachment flag, with no
                // returned or system flags.
                r.ReadD();
                h.HasAttach = r.ReadD() != 0;
                m.Outbox.Add(h);
            }
            m.Raise();
        }

        public static void Received(PacketReader r, GameSession s)
        {
            var b = new MailBody { Sent = false, Id = r.ReadD(), Cod = r.ReadD() != 0 };
            r.ReadD();                        // postType
            b.Other = r.ReadS();              // sender
            b.Subject = r.ReadS();
            b.Content = r.ReadS();
            int n = r.ReadD();
            for (int i = 0; i < n; i++)
            {
                // Each attachment is followed by one skipped D.
                InventoryItem it = InventoryState.Read(r);   // 同背包
                r.ReadD();
                b.Items.Add(it);
            }
            b.ReqAdena = r.ReadQ();
            b.HasAttach = r.ReadD() != 0;
            // With fewer than 4 bytes left, && short-circuits: nothing is read and BySystem is
            // false.
            b.BySystem = r.Remaining >= 4 && r.ReadD() != 0;   // 可选尾部字段
            // Opening a received mail marks its header read locally.
            foreach (MailHeader h in s.Mail.Inbox) if (h.Id == b.Id) h.Unread = false;
            s.Mail.Open = b;
            s.Mail.NewMail = s.Mail.UnreadCount > 0;
            s.Mail.Raise();
        }

        public static void SentOne(PacketReader r, GameSession s)
        {
            var b = new MailBody { Sent = true, Id = r.ReadD(), Cod = r.ReadD() != 0,
                Other = r.ReadS(), Subject = r.ReadS(), Content = r.ReadS() };
            int n = r.ReadD();
            for (int i = 0; i < n; i++)
            {
                InventoryItem it = InventoryState.Read(r);
                r.ReadD();
                b.Items.Add(it);
            }
            b.ReqAdena = r.ReadQ();
            // Derived from the attachment count, whereas Received reads a flag from the packet.
            b.HasAttach = n > 0;
            // Read only when there are attachments and at least 4 bytes remain.
            if (n > 0 && r.Remaining >= 4) b.BySystem = r.ReadD() != 0;
            s.Mail.Open = b;
            s.Mail.Raise();
        }

        public static void Attachable(PacketReader r, GameSession s)
        {
            MailState m = s.Mail;
            int n = r.ReadD();
            m.Attachable.Clear();
            // Attachable items have no extra D after each item, unlike mail bodies.
            for (int i = 0; i < n; i++) m.Attachable.Add(InventoryState.Read(r));
            m.Raise();
        }

        /// <summary>已删 / 已退信 / 已读 的结果通知 → 从对应的列表里拿掉或标为已读。</summary>
        public static void ChangeState(PacketReader r, GameSession s)
        {
            MailState m = s.Mail;
            bool recv = r.ReadD() != 0;       // isReceivedMail
            int count = r.ReadD();
            List<MailHeader> list = recv ? m.Inbox : m.Outbox;
            for (int i = 0; i < count; i++)
            {
                int mid = r.ReadD(), result = r.ReadD();
                MailHeader h = list.Find(x => x.Id == mid);
                if (h != null)
                {
                    // Result 1 marks the mail read; any other result removes it.
                    if (result == 1) h.Unread = false;     // 已读标记
                    else list.Remove(h);                    // 删除 / 退信 都是移开
                    // Open is cleared only when its Id matches and it belongs to the same list: a
                    // received mail has Sent false, so recv true with Sent false satisfies Sent !=
                    // recv.
                    if (result != 1 && m.Open != null && m.Open.Id == mid && m.Open.Sent != recv)
                        m.Open = null;
                }
            }
            m.NewMail = m.UnreadCount > 0;
            m.Raise();
        }

        public static void Arrived(PacketReader r, GameSession s) => s.Mail.RaiseArrived();
        public static void SentOk(PacketReader r, GameSession s) => s.Mail.RaiseSent();
    }

    public static class MailRequests
    {
        /// <summary>
        /// Every request is 0xD0 followed by an H sub-ID.
        /// </summary>
        private static PacketWriter Ex(int sub) => new PacketWriter().C(0xD0).H(sub);

        public static void Inbox(GameSession s) => s.Net.Send(Ex(103).ToArray());
        public static void Outbox(GameSession s) => s.Net.Send(Ex(108).ToArray());
        public static void Attachable(GameSession s) => s.Net.Send(Ex(101).ToArray());
        public static void ReadReceived(GameSession s, int id) => s.Net.Send(Ex(105).D(id).ToArray());
        public static void ReadSent(GameSession s, int id) => s.Net.Send(Ex(110).D(id).ToArray());
        public static void TakeAttachments(GameSession s, int id) => s.Net.Send(Ex(106).D(id).ToArray());
        public static void Reject(GameSession s, int id) => s.Net.Send(Ex(107).D(id).ToArray());
        public static void CancelSent(GameSession s, int id) => s.Net.Send(Ex(111).D(id).ToArray());

        public static void DeleteReceived(GameSession s, params int[] ids)
        {
            // Count first, then each ID; calling with no IDs sends a count of 0.
            var w = Ex(104).D(ids.Length);
            foreach (int id in ids) w.D(id);
            s.Net.Send(w.ToArray());
        }

        public static void DeleteSent(GameSession s, params int[] ids)
        {
            var w = Ex(109).D(ids.Length);
            foreach (int id in ids) w.D(id);
            s.Net.Send(w.ToArray());
        }

        /// <summary>写信寄出。返回 null=已发送;否则是要在窗口里显示的校验错误。</summary>
        public static string Send(GameSession s, string to, string subject, string text,
                                  IList<(int Item, long Count)> items, bool cod, long reqAdena)
        {
            // Only the recipient is trimmed; subject and text keep their whitespace for the length
            // checks.
            to = (to ?? "").Trim();
            subject = subject ?? "";
            text = text ?? "";
            if (to == "") return "请输入收件人";
            if (to.Length > MailState.MaxTo) return "收件人名字太长";
            if (subject.Trim() == "") return "请输入主题";
            if (subject.Length > MailState.MaxSubject) return "主题最多 128 字";
            if (text.Length > MailState.MaxText) return "内容最多 512 字";
            int n = items?.Count ?? 0;
            if (n > MailState.MaxAttach) return "附件最多 8 件";
            // Payment-on-delivery needs at least one attachment and an amount above 0.
            if (cod && (n == 0 || reqAdena <= 0)) return "付款要求要有附件、也要填金额";

            PacketWriter w = Ex(102).S(to).D(cod ? 1 : 0).S(subject).S(text).D(n);
            // Each attachment is a D item ID followed by a Q count.
            for (int i = 0; i < n; i++) w.D(items[i].Item).Q(items[i].Count);
            // Without payment-on-delivery, the amount goes out as 0 whatever reqAdena holds.
            w.Q(cod ? reqAdena : 0);
            s.Net.Send(w.ToArray());
            return null;
        }
    }
}
