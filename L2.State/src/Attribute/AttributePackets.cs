/*
 * Handlers that read attribute enchant and removal server packets into the session's Attribute
 * state, then call Raise to notify listeners. The two packets that open a window also call
 * RaiseOpened. Choose and RemoveWindow open their window and set the last result to -1.
 * EnchantResult closes the enchant window and stamps ResultAt. RemoveResult stamps RemovedAt but
 * leaves the removal window open.
 */
using L2.Net.Wire;

namespace L2.State.Attribute;

/// <summary>
/// 属性附魔 / 卸除 服务器包处理器(均 Ex 包,data = opcode 后、sub 前)。
/// </summary>
internal static class AttributePackets
{
    /// <summary>ExInspectEnchantList:stoneId, D[6](非 0 即当前属性), maxLevel。</summary>
    public static void Choose(PacketReader r, GameSession s)
    {
        var a = s.Attribute;
        a.StoneItemId = r.ReadD();
        // Element stays -1 when all six values are zero. If several are nonzero, the highest index
        // wins: nonzero values at 1 and 4 give 4.
        a.Element = -1;
        for (int i = 0; i < 6; i++)
            if (r.ReadD() != 0) a.Element = i;
        a.MaxLevel = r.ReadD();
        a.EnchantOpen = true;
        a.LastAdded = -1;
        a.Raise();
        a.RaiseOpened();
    }

    /// <summary>ExAttributeEnchantResult:附上的值。</summary>
    public static void EnchantResult(PacketReader r, GameSession s)
    {
        var a = s.Attribute;
        a.LastAdded = r.ReadD();
        a.ResultAt = System.DateTime.UtcNow;
        a.EnchantOpen = false;
        a.Raise();
    }

    /// <summary>ExShowRefineRemoveItem:可卸属性项(obj, 属性id)。</summary>
    public static void RemoveWindow(PacketReader r, GameSession s)
    {
        var a = s.Attribute;
        a.Removable.Clear();
        int n = r.ReadD();
        for (int i = 0; i < n; i++)
        {
            int obj = r.ReadD();
            long attrId = r.ReadQ();
            a.Removable.Add((obj, attrId));
        }
        a.RemoveOpen = true;
        a.LastRemovedElement = -1;
        a.Raise();
        a.RaiseOpened();
    }

    /// <summary>ExAttributeRemoveResult:itemOid, remObjId, element。</summary>
    public static void RemoveResult(PacketReader r, GameSession s)
    {
        var a = s.Attribute;
        r.ReadD();                          // 物品 oid
        a.LastRemovedObj = r.ReadD();
        a.LastRemovedElement = r.ReadD();
        a.RemovedAt = System.DateTime.UtcNow;
        a.Raise();
    }
}
