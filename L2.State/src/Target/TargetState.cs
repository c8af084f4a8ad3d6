/*
 * Holds the player's target id and color. Set always fires Changed, while Clear fires only if a
 * target was set.
 */
namespace L2.State.Target;

public sealed class TargetState
{
    public int MyTargetId;
    public int Color;

    public event Action<int>? Changed;

    internal void Set(int id, int color)
    {
        MyTargetId = id;
        Color = color;
        Changed?.Invoke(id);
    }

    internal void Clear()
    {
        if (MyTargetId == 0) return;
        MyTargetId = 0;
        Color = 0;
        Changed?.Invoke(0);
    }
}
