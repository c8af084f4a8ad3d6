/*
 * Builds and sends outgoing social packets. Ex starts an extended packet with the 0xD0 prefix byte
 * followed by a 16-bit sub id, while InviteAlly and AnswerAlly use plain one-byte opcodes.
 * Booleans go on the wire as 32-bit 1 or 0.
 */
namespace L2.State.Social;

using L2.Net.Wire;

public static class SocialRequests
{
    private static PacketWriter Ex(int sub) => new PacketWriter().C(0xD0).H(sub);

    public static void AnswerCouple(GameSession s, int social, bool yes, int from) =>
        s.Net.Send(Ex(0x7A).D(social).D(yes ? 1 : 0).D(from).ToArray());

    public static void Duel(GameSession s, string name, bool party) =>
        s.Net.Send(Ex(0x1B).S(name).D(party ? 1 : 0).ToArray());

    /// <summary>
    /// The party value received with the duel request is echoed back unchanged, followed by a zero
    /// field.
    /// </summary>
    public static void AnswerDuel(GameSession s, int party, bool yes) =>
        s.Net.Send(Ex(0x1C).D(party).D(0).D(yes ? 1 : 0).ToArray());

    public static void Surrender(GameSession s) => s.Net.Send(Ex(0x45).ToArray());

    public static void InviteAlly(GameSession s, int objId) =>
        s.Net.Send(new PacketWriter().C(0x8C).D(objId).ToArray());

    public static void AnswerAlly(GameSession s, bool yes) =>
        s.Net.Send(new PacketWriter().C(0x8D).D(yes ? 1 : 0).ToArray());

    public static void ChangeLeader(GameSession s, string name) =>
        s.Net.Send(Ex(0x0C).S(name).ToArray());

    public static void Recommend(GameSession s, int objId) =>
        s.Net.Send(Ex(0x7E).D(objId).ToArray());
}
