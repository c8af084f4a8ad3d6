/*
 * Turns server shortcut packets into the session's ShortcutState. ShortCutInit empties Slots and
 * refills them from a counted list. ShortCutRegister adds or overwrites one slot. Both parse
 * entries through ShortcutState.Read, which takes a flag because only the trailing Item fields
 * differ, and both finish with RaiseChanged so listeners see one event per packet.
 */
using L2.Net.Wire;

namespace L2.State.Shortcuts;

// 服务器 → 客户端 快捷栏（初始化 / 单条注册）。
internal static class ShortCutInit
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int n = r.ReadD();
        var sc = s.Shortcuts;
        sc.Slots.Clear();
        for (int i = 0; i < n; i++)
        {
            var sh = ShortcutState.Read(r, register: false);
            // Entries are keyed by slot, so if one slot appears twice in a list the later entry
            // wins.
            sc.Slots[sh.Slot] = sh;
        }
        sc.RaiseChanged();
    }
}

internal static class ShortCutRegister
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var sh = ShortcutState.Read(r, register: true);
        s.Shortcuts.Slots[sh.Slot] = sh;
        s.Shortcuts.RaiseChanged();
    }
}

public sealed class Shortcut
{
    public int Slot;           // 服务器槽位号
    public ShortcutType Type;
    public int Id;
    public int Level;          // Skill 用
    public int ReuseGroup;     // Item 用（公共冷却组）

    /// <summary>
    /// With 12 slots per page, slot 25 gives Page 2 and Index 1, which ToString shows 1-based as
    /// page 3, cell 2.
    /// </summary>
    public int Page => Slot / 12;
    public int Index => Slot % 12;
    public override string ToString() =>
        $"第{Page + 1}页第{Index + 1}格：{Type} {Id}{(Type == ShortcutType.Skill ? $" Lv{Level}" : "")}";
}

public sealed class ShortcutState
{
    public readonly Dictionary<int, Shortcut> Slots = new();
    public event Action? Changed;

    internal void RaiseChanged() => Changed?.Invoke();

    // 初始化与单条注册的条目结构相同，仅 Item 末尾字段不同。
    internal static Shortcut Read(PacketReader r, bool register)
    {
        // Type comes first on the wire, then the slot. An unknown type matches no case and returns
        // with Id 0, reading nothing more.
        var sh = new Shortcut { Type = (ShortcutType)r.ReadD(), Slot = r.ReadD() };
        switch (sh.Type)
        {
            case ShortcutType.Item:
                sh.Id = r.ReadD();
                r.ReadD();
                sh.ReuseGroup = r.ReadD();
                r.ReadD();
                r.ReadD();
                // Both branches consume 4 bytes: one int in a register packet, two shorts in the
                // init list.
                if (register)
                    r.ReadD();
                else
                {
                    r.ReadH();
                    r.ReadH();
                }
                break;
            case ShortcutType.Skill:
                sh.Id = r.ReadD();
                sh.Level = r.ReadD();
                r.ReadC();
                r.ReadD();
                break;
            case ShortcutType.Action:
            case ShortcutType.Macro:
            case ShortcutType.Recipe:
            case ShortcutType.Bookmark:
                sh.Id = r.ReadD();
                r.ReadD();
                break;
        }
        return sh;
    }
}
