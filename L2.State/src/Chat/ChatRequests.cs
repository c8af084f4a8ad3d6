/*
 * Turns chat input into outgoing packets. Send trims the text and dispatches it. ".cast" followed
 * by a number uses that skill. A leading "//" goes to the admin packet with the slashes removed.
 * Anything else is sent as normal chat on channel 0. Say, Tell, Admin and UserCmd each write one
 * packet and can also be called directly.
 */
using System.Collections.Generic;
using L2.Net.Wire;

namespace L2.State.Chat
{
    public static class ChatRequests
    {
        /// <summary>聊天輸入裡可以打的 "/" 指令。</summary>
        public static readonly Dictionary<string, int> UserCommands = new Dictionary<string, int>
        {
            ["/loc"] = 0, ["/unstuck"] = 52, ["/mount"] = 61, ["/dismount"] = 62,
            ["/time"] = 77, ["/partyinfo"] = 81, ["/attacklist"] = 88,
            ["/underattacklist"] = 89, ["/warlist"] = 90, ["/channeldelete"] = 93,
            ["/channelleave"] = 96, ["/channellistupdate"] = 97, ["/siegestatus"] = 99,
            ["/clanpenalty"] = 100, ["/olympiadstat"] = 109, ["/instancezone"] = 114,
            ["/mybirthday"] = 126,
        };

        public static void Say(GameSession s, string text, int channel = 0)
            => s.Net.Send(new PacketWriter().C(0x49).S(text).D(channel).ToArray());

        /// <summary>
        /// Tell reuses the say packet with channel 2 and appends the target name after the channel.
        /// </summary>
        public static void Tell(GameSession s, string text, string target)
            => s.Net.Send(new PacketWriter().C(0x49).S(text).D(2).S(target).ToArray());

        /// <summary>送 GM 指令（不帶開頭的 //）。</summary>
        public static void Admin(GameSession s, string command)
            => s.Net.Send(new PacketWriter().C(0x74).S(command).ToArray());

        public static void UserCmd(GameSession s, int id)
            => s.Net.Send(new PacketWriter().C(0xB3).D(id).ToArray());

        /// <summary>
        /// 聊天輸入框按下 Enter 的分派。「.cast 編號」施放技能、「//」是 GM 指令，
        /// 其他的全是要發出去的一般聊天，原樣送出。
        /// </summary>
        public static void Send(GameSession s, string text)
        {
            // Blank or whitespace-only input sends nothing. The trim below also means a leading
            // space does not hide a command prefix.
            if (string.IsNullOrWhiteSpace(text)) return;
            text = text.Trim();

            // Example: ".cast 1234" parses to 1234 after the six-character prefix is removed.
            // ".cast abc" fails to parse and is sent as ordinary chat instead.
            if (text.StartsWith(".cast ") && int.TryParse(text.Substring(6).Trim(), out int id))
            {
                L2.State.Skills.SkillRequests.Use(s, id, false, false);
                return;
            }
            if (text.StartsWith("//")) { Admin(s, text.Substring(2)); return; }
            Say(s, text);
        }
    }
}
