/*
 * Turns server packets for trading windows (auctions, freight, player stores, merchant and
 * multisell lists, and item previews) into per-session state, and builds the matching outgoing
 * request packets. Each handler reads its fields in wire order, overwrites or refills the state
 * object, and then raises that object's events. Serial counters rise on each raise, so a view can
 * spot a change without holding the event. Multisell pages of one list build up until the last
 * page arrives, and exchange lists go to the mall state instead. Most request methods only send,
 * but the auction Close and the freight Send also change local state.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Items;
using L2.State.Mall;

namespace L2.State.Trade
{
    // ---- Auction --------------------------------------------------------

    public sealed class AuctionState
    {
        /// <summary>
        /// Every AuctionInfo sets this to true, and AuctionRequests.Close sets it back to false.
        /// Its value just before an Info decides whether Opened fires.
        /// </summary>
        public bool Open;
        public int  Instance;
        public long Bid;
        public int  TimeLeft;
        /// <summary>
        /// Stamped with the local UTC clock as each Info is parsed, so TimeLeft can be tied to the
        /// moment it was received.
        /// </summary>
        public DateTime At;
        public InventoryItem Item;

        // The queued next auction: a 64-bit bid, a start and that item's
        // record. Left at zero when the packet does not carry it.
        public InventoryItem NextItem;
        public long NextBid;
        public int  NextStart;

        /// <summary>
        /// Incremented by every Raise, so comparing it with a saved value shows whether anything
        /// changed since the last draw.
        /// </summary>
        public int  Serial;

        public event Action Changed;
        /// <summary>
        /// The serial is bumped before the handlers run, so they already see the new value.
        /// </summary>
        internal void Raise() { Serial++; Changed?.Invoke(); }

        // Raised when the window was closed or the packet asks for it to open.
        public event Action Opened;
        internal void RaiseOpened() => Opened?.Invoke();
    }

    internal static class AuctionPackets
    {
        // AuctionInfo: an open flag, the instance, the bid it stands at, the
        // time left, and the item under the hammer.
        public static void Info(PacketReader r, GameSession s)
        {
            var a    = s.Auction;
            // The flag is held in a local and never stored. Open becomes true below whatever it
            // says; the flag only decides whether Opened fires as well.
            bool open = r.ReadC() != 0;
            a.Instance = r.ReadD();
            a.Bid      = r.ReadQ();
            a.TimeLeft = r.ReadD();
            a.At       = DateTime.UtcNow;
            // The current item record must be read before the length check below, because the
            // check measures what is left after it.
            a.Item     = InventoryState.Read(r);
            // When at least 80 bytes remain after the current item, the next-auction block
            // follows. Otherwise the next fields are reset, so values from an earlier packet do
            // not linger.
            if (r.Remaining >= 80)
            {
                a.NextBid   = r.ReadQ();
                a.NextStart = r.ReadD();
                a.NextItem  = InventoryState.Read(r);
            }
            else
            {
                a.NextItem  = null;
                a.NextBid   = 0;
                a.NextStart = 0;
            }
            // Open is captured before it is forced to true. After a Close, or on the first Info,
            // was is false and Opened fires even with a zero flag. While the window is open, only
            // a nonzero flag raises it again. Changed always fires first.
            bool was = a.Open;
            a.Open = true;
            a.Raise();
            if (!was || open) a.RaiseOpened();
        }
    }

    public static class AuctionRequests
    {
        // Only a non-positive bid is kept back here; the server checks the rest.
        public static void Bid(GameSession s, long bid)
        {
            // A bid of zero or less returns at once, so nothing is sent.
            if (bid <= 0) return;
            var w = new PacketWriter(); w.C(0xd0); w.H(0x39);
            // The instance comes from the last AuctionInfo; before any Info has arrived it is
            // still 0.
            w.D(s.Auction.Instance).Q(bid);
            s.Net.Send(w.ToArray());
        }

        // Ask again for the live instance's details.
        public static void Refresh(GameSession s)
        {
            var w = new PacketWriter(); w.C(0xd0); w.H(0x3a);
            // Uses the same stored instance as Bid, so it depends on an earlier AuctionInfo as
            // well.
            w.D(s.Auction.Instance);
            s.Net.Send(w.ToArray());
        }

        // Close locally; nothing is sent.
        public static void Close(GameSession s)
        {
            // Because Open is now false, the next AuctionInfo to arrive fires Opened again
            // whatever its flag says.
            s.Auction.Open = false;
            s.Auction.Raise();
        }
    }

    // ---- Freight warehouse ----------------------------------------------
    //
    // ToList delivers the accounts that can be sent to. Sendable then answers
    // for the one picked with the items that can be sent.

    public sealed class FreightState
    {
        public bool Open;
        public int  To;               // target account id, 0 before a pick
        /// <summary>
        /// Filled only by the Sendable packet; ToList does not reset it.
        /// </summary>
        public long Adena;
        public int  Serial;
        /// <summary>
        /// Each entry is an (object id, name) pair in packet order, refilled whole by each ToList.
        /// </summary>
        public readonly List<(int ObjId, string Name)> Targets = new List<(int, string)>();
        public readonly List<InventoryItem> Sendable = new List<InventoryItem>();
        public event Action Changed;
        public event Action Opened;
        internal void Raise() { Serial++; Changed?.Invoke(); }
        internal void RaiseOpened() => Opened?.Invoke();
    }

    internal static class FreightPackets
    {
        // The list of targets: shown straight away.
        public static void ToList(PacketReader r, GameSession s)
        {
            var f = s.Freight;
            // A fresh target list wipes the earlier pick and its items, so the window starts again
            // at the choice step.
            f.Targets.Clear(); f.To = 0; f.Sendable.Clear();
            int n = r.ReadD();
            // The id is read in its own statement before the name, which keeps the wire order of
            // id then name explicit.
            for (int i = 0; i < n; i++) { int id = r.ReadD(); f.Targets.Add((id, r.ReadS())); }
            // Both events fire on every target list, Changed before Opened.
            f.Open = true; f.Raise(); f.RaiseOpened();
        }

        // One target picked, recipient then sendable items. The extra value
        // per item is not kept.
        public static void Sendable(PacketReader r, GameSession s)
        {
            var f = s.Freight;
            // Layout: recipient id, adena, item count, then each item record followed by a 32-bit
            // value. That value is read and dropped only to keep the reader aligned.
            f.To    = r.ReadD();
            f.Adena = r.ReadQ();
            f.Sendable.Clear();
            int n = r.ReadD();
            for (int i = 0; i < n; i++)
            {
                var it = InventoryState.Read(r); r.ReadD();
                f.Sendable.Add(it);
            }
            // Only Changed fires here; Opened comes from ToList alone.
            f.Open = true; f.Raise();
        }
    }

    public static class FreightRequests
    {
        /// <summary>
        /// Sends only the picked account id; the reply is parsed by FreightPackets.Sendable.
        /// </summary>
        public static void Pick(GameSession s, int to)
        { var w = new PacketWriter(); w.C(0xa7).D(to); s.Net.Send(w.ToArray()); }

        // (objectId, count). Closes the window once sent.
        public static void Send(GameSession s, int to, IList<(int oid, long count)> items)
        {
            // With an empty list nothing is sent and the window stays open.
            if (items.Count == 0) return;
            var w = new PacketWriter(); w.C(0xa8).D(to).D(items.Count);
            // Each item goes out as its object id followed by a 64-bit count, in list order.
            foreach (var it in items) w.D(it.oid).Q(it.count);
            s.Net.Send(w.ToArray());
            // The window is marked closed right after sending, without waiting for any reply.
            s.Freight.Open = false; s.Freight.Raise();
        }
    }

    // ---- Private stores (player shops) ----------------------------------

    public sealed class MyStoreLine
    {
        public InventoryItem Item;
        public long Price;
        /// <summary>
        /// The reference price the server sent beside each item; Price is the player's own asking
        /// price.
        /// </summary>
        public long RefPrice;
        /// <summary>
        /// On sell lines and Have lines this is the item's own count. On Listed buy lines it is
        /// read from the packet, and buy-side Have lines start at 1.
        /// </summary>
        public long Count;
    }

    public sealed class MyStoreState
    {
        public bool Selling;          // drawing whose list
        public bool Package;          // sell: one payment for the whole set
        public long Adena;
        /// <summary>
        /// Have holds what could be set out, and Listed holds what already is. The manage-list
        /// handlers refill both before calling RaiseOpened.
        /// </summary>
        public readonly List<MyStoreLine> Have   = new List<MyStoreLine>();
        public readonly List<MyStoreLine> Listed = new List<MyStoreLine>();
        public int  Serial;
        public event Action Opened;
        internal void RaiseOpened(GameSession s)
        {
            // With no own character known, the Prev fields and WasRunning keep their old values;
            // only the serial and Opened change.
            var me = s.World.Me;
            if (me != null)
            {
                // Remember what was in place, then show the store being set up.
                WasRunning  = me.StoreOpen    && Listed.Count > 0;
                PrevMsg     = me.StoreMsg ?? "";
                // Read before StoreType is overwritten on the next line, so it records the earlier
                // type, with 8 counting as a package store.
                PrevPackage = me.StoreType == 8;
                // Selling gives type 2 and buying type 4. The character is also stood up, and
                // world listeners are told through RaiseChanged.
                me.StoreType   = Selling ? 2 : 4;
                me.Sitting     = false;
                s.World.RaiseChanged(me);
            }
            // These run even when Me is null.
            Serial++; Opened?.Invoke();
        }

        // What was in place before the store window opened.
        public bool   WasRunning;
        public bool   PrevPackage;
        public string PrevMsg = "";
    }

    internal static class PrivateStoreManageListSell
    {
        // d package, q adena, items in the bag with a reference price, then
        // what is already set out.
        public static void Handle(PacketReader r, GameSession s)
        {
            var st = s.MyStore;
            // The first 32-bit value is skipped; the package flag is the second.
            r.ReadD();
            st.Package = r.ReadD() != 0;
            st.Adena = r.ReadQ();
            st.Selling = true;
            int n = r.ReadD();
            st.Have.Clear();
            for (int i = 0; i < n; i++)
            {
                var it = InventoryState.Read(r);
                // Sell-side Have lines take RefPrice from the packet and Count from the item.
                // Price stays 0 until the player sets it.
                st.Have.Add(new MyStoreLine { Item = it,
                    RefPrice = r.ReadQ(), Count = it.Count });
            }
            int m = r.ReadD();
            st.Listed.Clear();
            for (int i = 0; i < m; i++)
            {
                var it = InventoryState.Read(r);
                // Listed sell lines carry the asking price before the reference price, and Count
                // comes from the item record.
                st.Listed.Add(new MyStoreLine { Item = it,
                    Price = r.ReadQ(), RefPrice = r.ReadQ(), Count = it.Count });
            }
            st.RaiseOpened(s);
        }
    }

    internal static class PrivateStoreManageListBuy
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            var st = s.MyStore;
            // Unlike the sell list, no package field follows the skipped value, and a buy store is
            // never a package.
            r.ReadD();
            st.Adena = r.ReadQ();
            st.Selling = false;
            st.Package = false;
            int n = r.ReadD();
            st.Have.Clear();
            for (int i = 0; i < n; i++)
            {
                var it = InventoryState.Read(r);
                // Count is fixed at 1 whatever the item's own count is.
                st.Have.Add(new MyStoreLine { Item = it, RefPrice = r.ReadQ(), Count = 1 });
            }
            int m = r.ReadD();
            st.Listed.Clear();
            for (int i = 0; i < m; i++)
            {
                var it = InventoryState.Read(r);
                st.Listed.Add(new MyStoreLine { Item = it,
                    Price = r.ReadQ(), RefPrice = r.ReadQ(), Count = r.ReadQ() });
            }
            st.RaiseOpened(s);
        }
    }

    public static class MyStoreRequests
    {
        // Start the shop: the message first, then the goods.
        public static void Start(GameSession s, bool selling, bool package,
                                 string msg, IList<MyStoreLine> list)
        {
            // The message packet goes first, and its opcode depends on selling. A null message is
            // sent as an empty string.
            s.Net.Send(new PacketWriter().C(selling ? 0x97 : 0x9d).S(msg ?? "").ToArray());
            var w = new PacketWriter();
            if (selling)
            {
                // Sell layout: package flag, line count, then each line's bag object id, count and
                // price.
                w.C(0x31).D(package ? 1 : 0).D(list.Count);
                foreach (var l in list) w.D(l.Item.ObjectId).Q(l.Count).Q(l.Price);
            }
            else
            {
                // Buy layout: each line sends the item id rather than an object id, with zero
                // fields after it and after the price.
                w.C(0x9a).D(list.Count);
                foreach (var l in list)
                    w.D(l.Item.ItemId).D(0).Q(l.Count).Q(l.Price).D(0).D(0).D(0).D(0);
            }
            s.Net.Send(w.ToArray());
        }

        public static void Quit(GameSession s, bool selling)
            => s.Net.Send(new byte[] { (byte)(selling ? 0x96 : 0x9c) });
    }

    // ---- Shops and multisell -------------------------------------------

    public sealed class ShopLine
    {
        public InventoryItem Item;
        public long Price;
        /// <summary>
        /// Only refund lines set this. It is the value ShopRequests.Refund sends back.
        /// </summary>
        public int Index;
    }

    // One part of a multisell recipe.
    public sealed class MultiSellPart
    {
        public int  ItemId;
        public int  Type2;
        public int  Enchant;
        public long Count;
    }

    // One line of a multisell list: what it buys against what it costs.
    public sealed class MultiSellEntry
    {
        public int  EntryId;
        /// <summary>
        /// True when the entry's leading byte is nonzero.
        /// </summary>
        public bool Stackable;
        public readonly List<MultiSellPart> Products    = new List<MultiSellPart>();
        public readonly List<MultiSellPart> Ingredients = new List<MultiSellPart>();
    }

    public sealed class NpcShopState
    {
        // ListId is the merchant's own list.
        public int  ListId;
        /// <summary>
        /// Set only by the buy-list branch of ExBuySellList.
        /// </summary>
        public long Money;

        public readonly List<ShopLine> Buy  = new List<ShopLine>();
        public readonly List<ShopLine> Sell = new List<ShopLine>();
        public readonly List<ShopLine> Refund = new List<ShopLine>();
        public int  Serial;
        public event Action Opened;    // fires when the lists are freshly drawn
        /// <summary>
        /// The serial is bumped before Opened is invoked, so handlers see the new value.
        /// </summary>
        internal void RaiseOpened() { Serial++; Opened?.Invoke(); }

        // Multisell. Pages of one listId accumulate.
        public int  MsListId;
        public readonly List<MultiSellEntry> Ms = new List<MultiSellEntry>();
        /// <summary>
        /// Counts finished lists; it rises once per list, on its last page.
        /// </summary>
        public int  MsSerial;
        public event Action MsOpened;
        internal void RaiseMs() { MsSerial++; MsOpened?.Invoke(); }
    }

    internal static class ExBuySellList
    {
        // Either the buy list, or the sell and refund lists.
        public static void Handle(PacketReader r, GameSession s)
        {
            var shop = s.Shop;
            // The leading 32-bit value picks the branch: zero means the buy list, anything else
            // means the sell and refund lists.
            if (r.ReadD() == 0)
            {
                shop.Money  = r.ReadQ();
                shop.ListId = r.ReadD();
                // List counts in this packet are 16-bit.
                int n = r.ReadH();
                shop.Buy.Clear();
                for (int i = 0; i < n; i++)
                {
                    var it = InventoryState.Read(r); long price = r.ReadQ();
                    shop.Buy.Add(new ShopLine { Item = it, Price = price });
                }
                // The buy branch empties Sell but leaves Refund as it was.
                shop.Sell.Clear();
                shop.RaiseOpened();
            }
            else
            {
                // This branch leaves Buy, Money and ListId alone, so ListId still holds the value
                // from the last buy list.
                int n = r.ReadH();
                shop.Sell.Clear();
                for (int i = 0; i < n; i++)
                {
                    var it = InventoryState.Read(r); long price = r.ReadQ();
                    shop.Sell.Add(new ShopLine { Item = it, Price = price });
                }
                int m = r.ReadH();
                shop.Refund.Clear();
                for (int i = 0; i < m; i++)
                {
                    // Refund lines carry a 32-bit index between the item record and the price.
                    var it = InventoryState.Read(r); int idx = r.ReadD(); long price = r.ReadQ();
                    shop.Refund.Add(new ShopLine { Item = it, Index = idx, Price = price });
                }
                // Both branches raise Opened, with the serial bumped each time.
                shop.RaiseOpened();
            }
        }
    }

    internal static class MultiSellList
    {
        public static void Handle(PacketReader r, GameSession s)
        {
            var shop = s.Shop;
            int listId = r.ReadD();
            int page   = r.ReadD();
            bool last  = r.ReadD() != 0;   // last page
            // A 32-bit header value after the last-page flag is skipped before the entry count.
            r.ReadD();
            int n = r.ReadD();

            // Entries are built in a local list first, so a page can go either to the mall or to
            // the shop.
            var built = new List<MultiSellEntry>();
            for (int i = 0; i < n; i++)
            {
                var e = new MultiSellEntry { EntryId = r.ReadD(),
                                             Stackable = r.ReadC() != 0 };
                // A 16-bit value, two 32-bit values and 16 bytes after the stackable byte are
                // skipped.
                r.ReadH();
                r.ReadD();
                r.ReadD();
                r.Skip(16);
                int np = r.ReadH();
                int ni = r.ReadH();
                for (int k = 0; k < np; k++)
                {
                    var p = new MultiSellPart { ItemId = r.ReadD() };
                    // In a product, a 32-bit value sits between the id and Type2. Ingredients
                    // below have Type2 right after the id, so the two loops cannot share code.
                    r.ReadD(); p.Type2 = r.ReadH();
                    p.Count = r.ReadQ();
                    p.Enchant = r.ReadH();
                    // Trailing fields of each product are skipped so the next part starts in the
                    // right place.
                    r.ReadD(); r.ReadD(); r.Skip(16);
                    e.Products.Add(p);
                }
                for (int k = 0; k < ni; k++)
                {
                    var p = new MultiSellPart { ItemId = r.ReadD(), Type2 = r.ReadH() };
                    p.Count = r.ReadQ(); p.Enchant = r.ReadH();
                    // Ingredients end with the same skipped trailer as products.
                    r.ReadD(); r.ReadD(); r.Skip(16);
                    e.Ingredients.Add(p);
                }
                built.Add(e);
            }

            // Exchange lists never touch shop.Ms or MsOpened; the page goes to the mall and the
            // method returns.
            if (MallState.IsExchangeList(listId))
            {
                var menu = new List<(int entry, int itemId, long count, int enchant, long price)>();
                // Each menu row keeps only the first product and the first ingredient's count as
                // its price. Entries with no product are dropped, and one with no ingredient gets
                // price 0. For example, products [A x1] with ingredients [B x500, C x1] give
                // (entry, A, 1, enchant, 500).
                foreach (var e in built)
                    if (e.Products.Count > 0)
                        menu.Add((e.EntryId, e.Products[0].ItemId, e.Products[0].Count,
                                  e.Products[0].Enchant,
                                  e.Ingredients.Count > 0 ? e.Ingredients[0].Count : 0));
                s.Mall.FromExchange(listId, page, last, menu);
                return;
            }

            // A page beyond the first continues the list it already held.
            if (page <= 1 || listId != shop.MsListId)
            {
                // Example: list 5 pages 1 and 2 (last) clear on page 1 and append on page 2. A
                // page 2 of list 7 arriving while list 5 is held resets the list to 7.
                shop.Ms.Clear();
                shop.MsListId = listId;
            }
            shop.Ms.AddRange(built);
            // Earlier pages only build up; MsOpened fires once, after the last page is appended.
            if (last) shop.RaiseMs();
        }
    }

    public static class ShopRequests
    {
        public static void Buy(GameSession s, int listId, IList<(int oid, long count)> list)
        {
            // Each line goes out as an object id and a 64-bit count after the list id and line
            // count.
            var w = new PacketWriter(); w.C(0x40); w.D(listId).D(list.Count);
            foreach (var (oid, count) in list) w.D(oid).Q(count);
            s.Net.Send(w.ToArray());
        }

        public static void Sell(GameSession s, int listId, IList<(int itemId, int oid, long count)> list)
        {
            var w = new PacketWriter(); w.C(0x37); w.D(listId).D(list.Count);
            // Sell lines send the item id, the object id and the count, in that order.
            foreach (var (itemId, oid, count) in list) w.D(itemId).D(oid).Q(count);
            s.Net.Send(w.ToArray());
        }

        public static void Refund(GameSession s, int listId, IList<int> idx)
        {
            // The indexes are the Index values from the refund lines.
            var w = new PacketWriter(); w.C(0xd0); w.H(0x75); w.D(listId).D(idx.Count);
            foreach (var i in idx) w.D(i);
            s.Net.Send(w.ToArray());
        }

        // Choosing an entry names the list it was made on.
        public static void MultiSell(GameSession s, int listId, int entryId, long amount)
            => s.Net.Send(new PacketWriter().C(0xb0).D(listId).D(entryId)
                .Q(amount).H(0).D(0).D(0).Zero(16).ToArray());
    }

    // ---- Preview (wearing a listing before buying) ----------------------

    // One line of a preview list: what it is and the part of the body it
    // is worn on.
    public sealed class PreviewItem
    {
        /// <summary>
        /// All four fields come straight from one preview-list entry, in this order.
        /// </summary>
        public int ItemId;
        public int Type2;
        public int BodyPart;
        public long Price;
    }

    public sealed class PreviewState
    {
        public bool Open;            // whenever a list has been shown
        public long Money;
        public int  ListId;
        public readonly List<PreviewItem> Items = new List<PreviewItem>();
        public readonly int[] Worn = new int[20];   // from Info
        public int  Serial;
        public event Action Changed;
        public event Action Opened;   // fires when a fresh list is shown
        internal void Raise() { Serial++; Changed?.Invoke(); }
        internal void RaiseOpened() => Opened?.Invoke();
    }

    internal static class PreviewPackets
    {
        // A merchant's preview list.
        public static void List(PacketReader r, GameSession s)
        {
            var ps = s.Preview;
            // Four leading bytes are skipped before the money.
            r.ReadC();
            r.ReadC();
            r.ReadC();
            r.ReadC();
            ps.Money  = r.ReadQ();
            ps.ListId = r.ReadD();
            ps.Items.Clear();
            // The item count is 16-bit.
            int n = r.ReadH();
            for (int i = 0; i < n; i++)
                ps.Items.Add(new PreviewItem {
                    ItemId = r.ReadD(), Type2 = r.ReadH(),
                    BodyPart = r.ReadH(), Price = r.ReadQ() });
            // Open is set and both events fire, Changed before Opened.
            ps.Open = true; ps.Raise(); ps.RaiseOpened();
        }

        public static void Info(PacketReader r, GameSession s)
        {
            var ps = s.Preview;
            int n = r.ReadD();
            // The loop stops at n, at the 20 slots, or when fewer than 4 bytes remain. For
            // example, n = 25 fills 20 slots. Slots past what is read keep their earlier values.
            for (int i = 0; i < n && i < ps.Worn.Length && r.Remaining >= 4; i++)
                ps.Worn[i] = r.ReadD();
            // Only Changed fires, and Open is left as it was.
            ps.Raise();
        }
    }
}
