/*
 * Parses two server prompts into the session's prompt state. ConfirmDlg turns a system-message id
 * and its typed parameters into a ConfirmAsk appended to Prompt.Confirms. ExShowScreenMessage
 * turns a fixed run of integers plus trailing strings into a ScreenMessage in Prompt.Screen. Both
 * read fields strictly in wire order and end with Prompt.Raise so listeners redraw. ConfirmAsk
 * stores its UTC arrival time, and Left01 and Expired measure against that stamp and TimeMs.
 */
using System;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Chat;

namespace L2.State.Prompts
{
    /// <summary>
    /// 服务器的“通用选择框”（SystemMessage 驱动的，竞技场报名、组队邀请、
    /// /summon 之类的询问都是这个）：
    /// [systemMessageId][count] 然后 count 个带类型的参数。
    /// </summary>
    internal static class ConfirmDlg
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            var msg = new SystemMessageInfo { Id = r.ReadD() };
            // Each of the n parameters starts with a 4-byte type code that decides what follows
            // it; n of 0 gives a message with no parameters.
            int n = r.ReadD();
            for (int i = 0; i < n; i++)
            {
                // Any type not matched below is read as a single 4-byte integer into Number.
                var p = new SmParam { Type = (SmParamType)r.ReadD() };
                switch (p.Type)
                {
                    case SmParamType.Text:
                    case SmParamType.PlayerName:
                        p.Text = r.ReadS();
                        break;
                    case SmParamType.Long:
                        p.Number = r.ReadQ();
                        break;
                    case SmParamType.SkillName:
                        // Skill names carry two integers and zone names three, kept in Numbers;
                        // Text and Number stay unset for them.
                        p.Numbers = new[] { r.ReadD(), r.ReadD() };
                        break;
                    case SmParamType.ZoneName:
                        p.Numbers = new[] { r.ReadD(), r.ReadD(), r.ReadD() };   // x/y/z
                        break;
                    default:
                        p.Number = r.ReadD();
                        break;
                }
                msg.Params.Add(p);
            }

            // 末尾可选：倒计时毫秒、发起人对象 id
            var ask = new ConfirmAsk { Msg = msg, At = System.DateTime.UtcNow };
            // The countdown and requester id are optional tails, each read only if four more bytes
            // remain; a packet ending after the parameters leaves TimeMs at 0, which means no time
            // limit.
            if (r.Remaining >= 4) ask.TimeMs = r.ReadD();
            if (r.Remaining >= 4) ask.RequesterId = r.ReadD();

            // Asks are appended, so several can wait at once in arrival order.
            s.Prompt.Confirms.Add(ask);
            s.Prompt.Raise();
        }
    }

    /// <summary>
    /// ★ ExShowScreenMessage = 屏幕大字报。字段顺序：
    /// D type
    /// D sysMsgId
    /// D position             同位置的新消息顶掉旧的
    /// D unknown
    /// D fontSize
    /// D unknown
    /// D unknown
    /// D showEffect
    /// D time (ms)
    /// D fade                 淡入淡出
    /// D npcString            -1 后头带一条 S 文本，其余后头跟着若干 S 参数
    /// </summary>
    internal static class ExShowScreenMessage
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            var m = new ScreenMessage { At = System.DateTime.UtcNow };
            m.Type = r.ReadD();
            m.SysMsgId = r.ReadD();
            m.Position = r.ReadD();
            r.ReadD();                 // unknown
            m.Size = r.ReadD();        // fontSize
            r.ReadD(); r.ReadD();      // unknown ×2
            // A nonzero value means true for both the effect flag and the fade flag.
            m.Effect = r.ReadD() != 0;
            m.TimeMs = r.ReadD();
            m.Fade = r.ReadD() != 0;
            m.NpcString = r.ReadD();
            // If a string read throws FormatException, parsing stops there and the message is
            // still stored with whatever text or parameters were read.
            try
            {
                // With NpcString -1 at most one text string follows; any other value is followed
                // by as many strings as the packet holds, read until fewer than two bytes remain.
                if (m.NpcString == -1)
                {
                    if (r.Remaining >= 2) m.Text = r.ReadS();
                }
                else
                {
                    while (r.Remaining >= 2) m.Params.Add(r.ReadS());
                }
            }
            catch (System.FormatException) { }
            // 同位置的顶掉，顺手清掉过期的
            s.Prompt.Screen.RemoveAll(x => x.Position == m.Position || !x.Alive);
            s.Prompt.Screen.Add(m);
            s.Prompt.Raise();
        }
    }

    /// <summary>一条等待玩家回答 是 / 否 的询问。</summary>
    public sealed class ConfirmAsk
    {
        public SystemMessageInfo Msg;         // 服务端发来的系统消息体
        public int TimeMs;                    // 0 = 不限时
        public int RequesterId;
        /// <summary>
        /// UTC arrival time; both Left01 and Expired measure elapsed time from it.
        /// </summary>
        public System.DateTime At;
        /// <summary>客户端自己合成询问时直接放的文字。</summary>
        public string Text;
        /// <summary>客户端自己合成询问时的回调：参数为 true 表示同意。</summary>
        public System.Action<bool> Custom;

        /// <summary>剩余时间的比例（0~1）；<see cref="TimeMs"/>=0 则恒为 1。</summary>
        public float Left01 => TimeMs <= 0 ? 1f :
            System.Math.Max(0f, 1f - (float)(System.DateTime.UtcNow - At).TotalMilliseconds / TimeMs);
        /// <summary>
        /// Never true when TimeMs is 0 or less. With TimeMs 5000, Left01 is 1 - 2000/5000 = 0.6 two
        /// seconds after At, and Expired turns true at 5 s.
        /// </summary>
        public bool Expired => TimeMs > 0 && (System.DateTime.UtcNow - At).TotalMilliseconds >= TimeMs;
    }
}
