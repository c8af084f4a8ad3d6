using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Objects;

namespace L2.State.Prompts
{
    public static class PromptRequests
    {
        /// <summary>
        /// Answer one of our prompts. Confirm is 0xC6 with the request id. Custom
        /// prompts are answered through their callback instead.
        /// </summary>
        public static void Answer(GameSession s, ConfirmAsk a, bool yes)
        {
            if (a == null) return;
            // Removed before answering either way, so Current moves on to the next prompt even if
            // the callback throws.
            s.Prompt.Confirms.Remove(a);
            s.Prompt.Raise();

            if (a.Custom != null)
            {
                a.Custom(yes);
                return;
            }

            s.Net.Send(new PacketWriter().C(0xC6).D(a.Msg.Id).D(yes ? 1 : 0).D(a.RequesterId).ToArray());
        }
    }

}
