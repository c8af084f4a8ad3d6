/*
 * Client-side UI state for prompts and on-screen feedback: a queue of confirmations, the player's
 * cast bar, transient screen messages and a server-driven timer. Time-based values such as cast
 * progress, message opacity and timer seconds are not stored. Each is computed from UtcNow minus
 * the At stamp at the moment it is read, so callers poll them while drawing. UiTimerState.Handle
 * decodes the timer packet and applies show, hide, pause and resume.
 */
using System;
using System.Collections.Generic;

namespace L2.State.Prompts
{
    /// <summary>The cast bar.</summary>
    public sealed class CastGauge
    {
        public int Color;
        public int CurrentMs;
        public int MaxMs;
        public DateTime At;

        public bool Active
        {
            // Active while the time since At is below CurrentMs, which is the time left when the
            // gauge was set, and only when MaxMs is positive.
            get { return MaxMs > 0 && Elapsed < CurrentMs; }
        }

        private double Elapsed
        {
            get { return (DateTime.UtcNow - At).TotalMilliseconds; }
        }

        /// <summary>0..1 progress.</summary>
        public float Progress
        {
            get
            {
                if (MaxMs > 0)
                    return (float)Math.Min(1.0, (MaxMs - CurrentMs + Elapsed) / MaxMs);
                return 1;
            }
        }
    }

    /// <summary>
    /// A message that should appear on screen rather than hide in chat.
    /// </summary>
    public sealed class ScreenMessage
    {
        public int Type;
        public int SysMsgId;
        public int Position;
        public int Size;
        public int TimeMs;
        public int NpcString;
        public readonly List<string> Params = new List<string>();
        public bool Effect;
        public bool Fade;
        public string Text;
        public DateTime At;

        public bool Alive
        {
            // Lifetime is at least one second even when TimeMs is smaller or zero.
            get { return (DateTime.UtcNow - At).TotalMilliseconds < Math.Max(1000, TimeMs); }
        }

        /// <summary>Opacity: fades in for the first 250ms and out for the last 600.</summary>
        public float Alpha
        {
            get
            {
                double age = (DateTime.UtcNow - At).TotalMilliseconds;
                double life = Math.Max(1000, TimeMs);
                if (age < 250)
                    return (float)(age / 250);
                // With TimeMs 500 the life is 1000. At age 100 alpha is 0.4, and at age 700 it is
                // 300/600 = 0.5.
                if (life - age < 600)
                    return (float)Math.Max(0, (life - age) / 600);
                return 1;
            }
        }
    }

    /// <summary>The client's own prompts.</summary>
    public sealed class PromptState
    {
        public event Action Changed;
        internal void Raise()
        {
            var c = Changed;
            if (c != null) c();
        }

        /// <summary>
        /// Handled as a queue: Current shows the front, and PromptRequests.Answer removes an
        /// answered entry by reference.
        /// </summary>
        public readonly List<ConfirmAsk> Confirms = new List<ConfirmAsk>();
        public readonly CastGauge Gauge = new CastGauge();
        public readonly List<ScreenMessage> Screen = new List<ScreenMessage>();

        /// <summary>The prompt we are currently showing.</summary>
        public ConfirmAsk Current
        {
            get
            {
                // Expired entries are dropped only from the front. An expired entry behind a live
                // one stays until it reaches the front.
                while (Confirms.Count > 0 && Confirms[0].Expired)
                    Confirms.RemoveAt(0);
                return Confirms.Count > 0 ? Confirms[0] : null;
            }
        }
    }

    /// <summary>A countdown or elapsed timer the server drove on screen.</summary>
    public sealed class UiTimerState
    {
        public bool Visible;
        public bool CountUp;
        public bool Paused;
        public int StartSec;
        public int EndSec;
        public DateTime At;
        public string Text = "";
        float _pausedAt;

        public int Seconds
        {
            get
            {
                // While paused, the elapsed time frozen at pause is used instead of the clock.
                int elapsed = Paused ? (int)_pausedAt : (int)(DateTime.UtcNow - At).TotalSeconds;
                int s = CountUp ? StartSec + elapsed : StartSec - elapsed;
                // A countdown from 300 with 40 s elapsed reads 260. Once it reaches EndSec, it
                // clamps there and the getter itself hides the timer.
                if (!CountUp && s <= EndSec)
                {
                    s = EndSec;
                    Visible = false;
                }
                // Counting up stops only when EndSec is above StartSec. Otherwise it runs without
                // limit.
                if (CountUp && EndSec > StartSec && s >= EndSec)
                {
                    s = EndSec;
                    Visible = false;
                }
                return Math.Max(0, s);
            }
        }

        public static void Handle(L2.Net.Wire.PacketReader r, GameSession s)
        {
            UiTimerState u = s.UiTimer;
            r.ReadD();
            int action = r.ReadD();
            r.ReadD();
            r.ReadD();
            try
            {
                string countUp = r.ReadS();
                int sh = Num(r.ReadS());
                int sm = Num(r.ReadS());
                int eh = Num(r.ReadS());
                int em = Num(r.ReadS());
                // The NPC string id is optional. Every remaining string becomes a parameter until
                // fewer than two bytes remain.
                int npc = r.Remaining >= 4 ? r.ReadD() : -1;
                var ps = new System.Collections.Generic.List<string>();
                while (r.Remaining >= 2)
                    ps.Add(r.ReadS());

                // The body is read before actions are handled, so hide, pause and resume consume
                // the same layout as start.
                if (action == 1) { u.Visible = false; return; }
                if (action == 2)
                {
                    u._pausedAt = (float)(DateTime.UtcNow - u.At).TotalSeconds;
                    u.Paused = true;
                    return;
                }
                if (action == 3)
                {
                    // At is moved back by the paused seconds, so elapsed resumes from where it
                    // froze.
                    u.At = DateTime.UtcNow.AddSeconds(-u._pausedAt);
                    u.Paused = false;
                    return;
                }

                u.CountUp = countUp == "1";
                // Hour and minute fields combine as h*60+m. For example, "5" and "30" give 330.
                u.StartSec = sh * 60 + sm;
                u.EndSec = eh * 60 + em;
                u.Text = npc == -1
                    ? string.Join(" ", ps.ToArray())
                    : L2.Data.L2text.NpcStrings.Text(npc, ps);
                // Falls back to the joined parameters when the NPC string lookup yields nothing.
                if (string.IsNullOrEmpty(u.Text))
                    u.Text = string.Join(" ", ps.ToArray());
                u.At = DateTime.UtcNow;
                u.Paused = false;
                u.Visible = true;
            }
            catch (FormatException)
            {
                // If reading fails, only a hide action still takes effect. Any other action leaves
                // the timer as it was.
                if (action == 1) u.Visible = false;
            }
        }

        static int Num(string x)
        {
            int n;
            // Unparseable or empty text counts as 0.
            return int.TryParse(x, out n) ? n : 0;
        }
    }

}
