/*
 * Holds the player's miscellaneous status flags and counters. Each EtcStatusUpdate packet
 * overwrites all of them in order before Changed fires.
 */
namespace L2.State.Status;

using L2.Net.Wire;

public sealed class EtcStatus
{
    public int Charges;
    public int Weight;
    public bool ChatBlock;
    public bool Danger;
    public int WeaponPenalty;
    public int ArmorPenalty;
    public bool Charm;
    public int DeathPenalty;
    /// <summary>Optional packet tail.</summary>
    public int Souls;

    public event Action? Changed;

    internal void Raise() => Changed?.Invoke();
}

internal static class EtcStatusUpdate
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var e = s.Etc;
        e.Charges = r.ReadD();
        e.Weight = r.ReadD();
        e.ChatBlock = r.ReadD() != 0;
        e.Danger = r.ReadD() != 0;
        e.WeaponPenalty = r.ReadD();
        e.ArmorPenalty = r.ReadD();
        e.Charm = r.ReadD() != 0;
        e.DeathPenalty = r.ReadD();
        // The souls field is read only when at least four bytes remain. A shorter packet sets
        // Souls to 0 rather than keeping the old value.
        e.Souls = r.Remaining >= 4 ? r.ReadD() : 0;
        e.Raise();
    }
}
