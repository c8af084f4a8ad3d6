/*
 * Handles social packets. Action forwards played social actions to SocialState, and Rotation
 * updates a known object's heading. The three Ask handlers turn incoming couple, duel and alliance
 * requests into confirm prompts whose callbacks send the reply through SocialRequests.
 */
namespace L2.State.Social;

using L2.Net.Wire;

internal static class SocialPackets
{
    public static void Action(PacketReader r, GameSession s)
    {
        var id = r.ReadD();
        var social = r.ReadD();
        s.Social.RaisePlayed(id, social);
    }

    public static void Rotation(PacketReader r, GameSession s)
    {
        var id = r.ReadD();
        var h = r.ReadD();
        // Unknown objects are ignored, so a rotation that arrives before its object is lost.
        if (!s.World.All.TryGetValue(id, out var o)) return;
        o.Heading = h;
        s.World.RaiseChanged(o);
    }

    private static string NameOf(GameSession s, int id)
    {
        // Falls back to a fixed placeholder label when the object is unknown or has an empty name.
        return s.World.All.TryGetValue(id, out var o) && !string.IsNullOrEmpty(o.Name) ? o.Name : "有人";
    }

    public static void AskCouple(PacketReader r, GameSession s)
    {
        var social = r.ReadD();
        var from = r.ReadD();
        // Social ids 16, 17 and 18 get their own labels, and any other id uses a generic
        // couple-action label.
        var what = social switch { 16 => "对礼", 17 => "击掌", 18 => "情侣对舞", _ => "双人动作" };
        Ask(s, $"{NameOf(s, from)} 想跟你一起「{what}」，要吗？", yes => SocialRequests.AnswerCouple(s, social, yes, from));
    }

    public static void AskDuel(PacketReader r, GameSession s)
    {
        var name = r.ReadS();
        var party = r.ReadD();
        Ask(s, $"{name}{(party != 0 ? " 的队伍向你的队伍申请队伍决斗，接受吗？" : " 向你申请决斗，接受吗？")}",
            yes => SocialRequests.AnswerDuel(s, party, yes));
    }

    public static void AskAlly(PacketReader r, GameSession s)
    {
        r.ReadD();
        var clan = r.ReadS();
        Ask(s, $"{clan} 邀请你的血盟加入联盟，接受吗？", yes => SocialRequests.AnswerAlly(s, yes));
    }

    private static void Ask(GameSession s, string text, Action<bool> answer)
    {
        // Each prompt expires 15000 ms after At, and its callback carries the original request
        // data into the reply.
        s.Prompt.Confirms.Add(new L2.State.Prompts.ConfirmAsk { Text = text, Custom = answer, TimeMs = 15000, At = DateTime.UtcNow });
        s.Prompt.Raise();
    }
}
