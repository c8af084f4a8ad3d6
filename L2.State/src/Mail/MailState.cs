using System.Collections.Generic;
using L2.State.Items;

namespace L2.State.Mail;

public sealed class MailHeader
{
    public int Id, ExpireSec;
    public bool Cod, Unread, HasAttach, Returned, BySystem;
    public string Subject = "";
    public string Other = "";      // the 2nd string field: sender on inbox rows, recipient on sentbox rows
}

public sealed class MailBody
{
    public int Id;
    public bool Sent, Cod, HasAttach, BySystem;
    public long ReqAdena;
    public string Other = "";
    public string Subject = "";
    public string Content = "";
    /// <summary>
    /// Items is readonly, so refill it in place rather than replacing the list.
    /// </summary>
    public readonly List<InventoryItem> Items = new();
}
