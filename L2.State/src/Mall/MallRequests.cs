// Mall requests (0xD0 extended): balance 0x89, product list 0x8A, product info 0x8B, buy 0x8C,
// recent list 0x8D.
using L2.Net.Wire;

namespace L2.State.Mall;
public static class MallRequests
{
    /// <summary>
    /// Every mall request is 0xD0 followed by a 16-bit submode.
    /// </summary>
    private static PacketWriter Ex(int sub) => new PacketWriter().C(0xD0).H(sub);

    /// <summary>Refreshes the balance, then asks for the product list.</summary>
    public static void Open(GameSession s) { Points(s); s.Net.Send(Ex(0x8A).ToArray()); }

    /// <summary>Point refresh only.</summary>
    public static void Points(GameSession s) => s.Net.Send(Ex(0x89).ToArray());

    /// <summary>Product detail, asked once per product.</summary>
    public static void Info(GameSession s, Product p)
    {
        if (p == null || p.InfoAsked) return;
        // InfoAsked is set before sending and never cleared here, so each Product object asks for
        // its info at most once.
        p.InfoAsked = true;
        s.Net.Send(Ex(0x8B).D(p.Id).ToArray());
    }

    /// <summary>Buys a product.</summary>
    public static void Buy(GameSession s, int productId, int count) =>
        s.Net.Send(Ex(0x8C).D(productId).D(count).ToArray());

    /// <summary>The recent purchase list.</summary>
    public static void Recent(GameSession s) => s.Net.Send(Ex(0x8D).ToArray());
}
