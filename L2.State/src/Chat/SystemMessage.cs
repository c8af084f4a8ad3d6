/*
 * Decodes a system message into a SystemMessageInfo with its id and typed parameters, then hands
 * it to the chat state. Each parameter's type decides how many bytes follow it, so a wrongly sized
 * read shifts every later parameter.
 */
using L2.Net.Wire;

namespace L2.State.Chat
{
    internal static class SystemMessage
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            var we = new SystemMessageInfo { Id = r.ReadD() };
            int n = r.ReadD();
            for (int i = 0; i < n; i++)
            {
                var p = new SmParam { Type = (SmParamType)r.ReadD() };
                switch (p.Type)
                {
                    case SmParamType.Long: p.Number = r.ReadQ(); break;
                    // Skill names carry two ints and zone names carry three, both kept as arrays.
                    // Long reads eight bytes, and unlisted types read one int.
                    case SmParamType.SkillName: p.Numbers = new[] { r.ReadD(), r.ReadD() }; break;
                    case SmParamType.ZoneName: p.Numbers = new[] { r.ReadD(), r.ReadD(), r.ReadD() }; break;
                    case SmParamType.CastleName: p.Number = r.ReadD(); break;
                    case SmParamType.Text:
                    case SmParamType.PlayerName: p.Text = r.ReadS(); break;
                    default: p.Number = r.ReadD(); break;
                }
                we.Params.Add(p);
            }
            s.Chat.Add(we);
        }
    }
}
