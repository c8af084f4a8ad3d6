/*
 * Holds duel data shared by the packet handlers. Phase follows the None/Prepare/Start/Outcome
 * constants, PhaseAt stamps each change, and Enemies maps object ids to fighters. Raise bumps
 * Serial before firing Changed, so readers can compare Serial to spot updates.
 */
namespace L2.State.Social;

public sealed class DuelFighter
{
    public int ObjectId;
    public string Name = "";
    public int ClassId;
    public int Level;
    public int Hp;
    public int MaxHp;
    public int Mp;
    public int MaxMp;
    public int Cp;
    public int MaxCp;
}

public sealed class DuelState
{
    /// <summary>0 — вне дуэли; 1 — готовность (отсчёт начат); 2 — бьёмся; 3 — итог.</summary>
    public int Phase;
    public const int None = 0, Prepare = 1, Start = 2, Outcome = 3;
    public bool PartyDuel;
    public readonly Dictionary<int, DuelFighter> Enemies = new();
    /// <summary>UTC момента смены <see cref="Phase"/>.</summary>
    public DateTime PhaseAt;
    public int Serial;

    public event Action? Changed;

    internal void Raise()
    {
        Serial++;
        Changed?.Invoke();
    }
}
