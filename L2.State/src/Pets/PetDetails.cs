namespace L2.State.Pets
{
    /// <summary>
    /// Everything ExPetInfo carries — level, exp, hunger, weight, load and the
    /// full combat block.
    /// </summary>
    public sealed class PetInfo
    {
        public int Type;
        public int ObjectId;
        public int NpcId;
        public string Name = "";
        public string Owner = "";
        public int Level;
        public int Hp, MaxHp, Mp, MaxMp;
        public int Fed, MaxFed;
        public int Sp;
        public long Exp, ExpThis, ExpNext;
        public int Weight, MaxLoad;
        public int PAtk, PDef, MAtk, MDef, Accuracy, Evasion, Critical, Speed, AtkSpd, CastSpd;
        public int Soulshots, Spiritshots;
        public bool Dead;

        /// <summary>Both bounds came off the packet: a bar at runtime, not a constant.</summary>
        public double ExpPct
        {
            get
            {
                // Guards against a zero or inverted span, which would otherwise divide by zero.
                if (ExpNext <= ExpThis) return 0;
                // ExpThis 1000, ExpNext 3000, Exp 1500 gives 500 / 2000 = 0.25. Clamped so exp
                // outside the level bounds still fits the bar.
                return System.Math.Max(0, System.Math.Min(1, (double)(Exp - ExpThis) / (ExpNext - ExpThis)));
            }
        }
    }

    public sealed class PetState
    {
        public PetInfo Pet;
        public event System.Action Changed;
        public event System.Action ShowWindow;
        /// <summary>
        /// Both handlers are copied before the null check, so one unsubscribing between check and
        /// call cannot null it.
        /// </summary>
        internal void RaiseChanged() { var c = Changed; if (c != null) c(); }
        internal void RaiseShow() { var c = ShowWindow; if (c != null) c(); }
    }
}
