/*
 * Holds the skill-learning window state that the packet handlers fill and the UI reads. Raise
 * bumps Serial and fires Changed on every update. Opened fires only when a list arrives while the
 * window is closed.
 */
namespace L2.State.Skills;

public sealed class LearnRow
{
    public int Id;
    public int Level;
    public int MaxLevel;
    public int Sp;
    public int Req;
}

// 技能学习窗口状态（学能的下一级 + 价格），随开随用。
public sealed class AcquireSkillState
{
    public event Action? Changed;
    public event Action? Opened;

    internal void Raise()
    {
        Serial++;
        Changed?.Invoke();
    }

    internal void RaiseOpened() => Opened?.Invoke();

    public bool Open;
    public int Type;
    public int Serial;

    /// <summary>
    /// Cleared and refilled by each list packet. InfoReq is likewise rebuilt on every detail reply.
    /// </summary>
    public readonly List<LearnRow> List = new();

    public int InfoId;
    public int InfoLevel;
    public int InfoSp;
    public readonly List<(int ItemId, long Count)> InfoReq = new();
}
