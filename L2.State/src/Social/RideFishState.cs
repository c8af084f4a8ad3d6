/*
 * Tracks mounts and fishing for the session. Ride records which npc each owner rides and fires
 * both RideChanged and Changed. The fishing handlers keep Floats and Hooked for every object id,
 * but only packets about the player's own object, as checked by Mine, touch the fight fields.
 * Start begins a session, Combat sets the hooked fish's starting HP, Regen refreshes the running
 * values, and End stores Result with a UTC time.
 */
namespace L2.State.Social;

using L2.Net.Game;
using L2.Net.Wire;

public sealed class RideFishState
{
    public readonly Dictionary<int, int> Mounts = new();
    public readonly Dictionary<int, (int x, int y, int z)> Floats = new();
    public readonly HashSet<int> Hooked = new();
    public bool Fishing;
    public bool Fighting;
    public bool Night;
    public int FishType;
    public int Time;
    public int Hp;
    public int MaxHp;
    public int Mode;
    public int Lure;
    public int LastGood;
    public int Penalty;
    public bool Deceptive;
    public bool PurpleBar;
    /// <summary>
    /// -1 means no result yet. End sets 1 for success or 0 for failure, and Start resets it to -1.
    /// </summary>
    public int Result = -1;
    public DateTime ResultAt;
    public int Serial;

    /// <summary>(ownerObjectId, onMount, npcId).</summary>
    public event Action<int, bool, int>? RideChanged;
    public event Action? Changed;

    internal void Raise()
    {
        Serial++;
        Changed?.Invoke();
    }

    internal void RaiseRide(int obj, bool on, int npc) => RideChanged?.Invoke(obj, on, npc);
}

internal static class RideFishPackets
{
    public static void Ride(PacketReader r, GameSession s)
    {
        var mount = r.ReadD();
        var on = r.ReadD() != 0;
        r.ReadD();
        var npc = r.ReadD();
        r.ReadD(); r.ReadD(); r.ReadD();
        var rf = s.RideFish;
        // A dismount removes the owner's entry, and removing an absent owner does nothing.
        if (on) rf.Mounts[mount] = npc; else rf.Mounts.Remove(mount);
        rf.RaiseRide(mount, on, npc);
        rf.Raise();
    }

    /// <summary>
    /// Returns false while the player's own object is unknown, so every fishing packet is then
    /// treated as someone else's.
    /// </summary>
    private static bool Mine(GameSession s, int obj) =>
        s.World.Me != null && s.World.Me.ObjectId == obj;

    public static void Start(PacketReader r, GameSession s)
    {
        var obj = r.ReadD();
        var fishType = r.ReadD();
        var x = r.ReadD();
        var y = r.ReadD();
        var z = r.ReadD();
        var night = r.ReadC() != 0;
        r.ReadC();
        s.RideFish.Floats[obj] = (x, y, z);
        s.RideFish.Hooked.Remove(obj);
        // Another player's float still raises Changed so its marker can update, while the
        // player-only fields stay untouched.
        if (!Mine(s, obj)) { s.RideFish.Raise(); return; }
        var rf = s.RideFish;
        rf.Fishing = true;
        rf.Fighting = false;
        rf.FishType = fishType;
        rf.Night = night;
        rf.Result = -1;
        rf.Raise();
    }

    public static void Combat(PacketReader r, GameSession s)
    {
        var obj = r.ReadD();
        var time = r.ReadD();
        var hp = r.ReadD();
        var mode = r.ReadC();
        var lure = r.ReadC();
        var deceptive = r.ReadC() != 0;
        s.RideFish.Hooked.Add(obj);
        // Unlike Start and End, a combat packet for another player raises nothing after marking it
        // hooked.
        if (!Mine(s, obj)) return;
        var rf = s.RideFish;
        rf.Fishing = true;
        rf.Fighting = true;
        rf.Time = time;
        rf.Hp = hp;
        // Keeps MaxHp positive: a starting hp of 0 gives MaxHp 1.
        rf.MaxHp = Math.Max(1, hp);
        rf.Mode = mode;
        rf.Lure = lure;
        rf.Deceptive = deceptive;
        rf.LastGood = 0;
        rf.Raise();
    }

    public static void Regen(PacketReader r, GameSession s)
    {
        var obj = r.ReadD();
        var time = r.ReadD();
        var hp = r.ReadD();
        var mode = r.ReadC();
        var good = r.ReadC();
        r.ReadC();
        var penalty = r.ReadD();
        var purple = r.ReadC() != 0;
        if (!Mine(s, obj)) return;
        var rf = s.RideFish;
        rf.Time = time;
        rf.Hp = hp;
        // MaxHp only grows. If a fish that started at 100 regains to 120, MaxHp becomes 120, so Hp
        // never exceeds it.
        if (hp > rf.MaxHp) rf.MaxHp = hp;
        rf.Mode = mode;
        rf.LastGood = good;
        rf.Penalty = penalty;
        rf.PurpleBar = purple;
        rf.Raise();
    }

    public static void End(PacketReader r, GameSession s)
    {
        var obj = r.ReadD();
        var success = r.ReadC() != 0;
        // Float and hook entries are removed for any object, so finished fishers leave no marker
        // behind.
        s.RideFish.Floats.Remove(obj);
        s.RideFish.Hooked.Remove(obj);
        if (!Mine(s, obj)) { s.RideFish.Raise(); return; }
        var rf = s.RideFish;
        rf.Fishing = false;
        rf.Fighting = false;
        rf.Result = success ? 1 : 0;
        rf.ResultAt = DateTime.UtcNow;
        rf.Raise();
    }
}
