using L2.Net.Wire;

namespace L2.State.Attribute;

/// <summary>
/// 属性附魔 / 卸除 的客户端请求(Ex 包,包头 D0 + uint16 sub):
/// 35 = 执行附魔(objectId);23 = 执行卸除(objId + element)。
/// 关闭卸除窗是本地动作,无包。
/// </summary>
public static class AttributeRequests
{
    const int EX = 0xD0;   // Ex 类包头

    private static PacketWriter Ex(int sub) => new PacketWriter().C(EX).H(sub);

    /// <summary>35 执行附魔:objectId(目标 oid);未开窗时不发。</summary>
    public static void Enchant(GameSession s, int obj)
    {
        if (!s.Attribute.EnchantOpen) return;
        s.Net.Send(Ex(0x35).D(obj).ToArray());
    }

    /// <summary>关闭附魔窗(点"放弃"):退出会话;若窗口曾打开,再发 35(objectId=-1)
    /// 让服务端复位附魔状态。</summary>
    public static void CancelEnchant(GameSession s)
    {
        var w = s.Attribute;
        // Capture the state before clearing it, so the reset packet goes out only once, even if
        // this is called twice.
        bool was = w.EnchantOpen;
        w.EnchantOpen = false;
        w.Raise();
        if (was) s.Net.Send(Ex(0x35).D(-1).ToArray());
    }

    /// <summary>23 执行卸除:objId(目标 oid)+ element(属性索引);无属性/无开窗时不发。</summary>
    public static void Remove(GameSession s, int obj, int element)
    {
        // A negative element means the item has no attribute (the -1 sentinel), so nothing is
        // sent.
        if (!s.Attribute.RemoveOpen || element < 0) return;
        s.Net.Send(Ex(0x23).D(obj).D(element).ToArray());
    }

    /// <summary>关闭卸除窗(点"放弃"):纯本地。</summary>
    public static void CloseRemove(GameSession s)
    {
        s.Attribute.RemoveOpen = false;
        s.Attribute.Raise();
    }
}
