using L2.Net.Wire;

namespace L2.State.Quests
{
    /// <summary>
    /// 上行 RequestQuestList / RequestQuestAbort。
    /// UI 自己调 <see cref="RequestList"/>。
    /// </summary>
    public static class QuestRequests
    {
        /// <summary>
        /// A single-byte packet with no body.
        /// </summary>
        public static void RequestList(GameSession s) => s.Net.Send(new byte[] { 0x62 });

        public static void Abort(GameSession s, int questId)
            => s.Net.Send(new PacketWriter().C(0x63).D(questId).ToArray());
    }
}
