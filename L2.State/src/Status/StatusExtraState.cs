/*
 * Keeps assorted extra status values for the player. Register attaches handlers to the session's
 * network layer. Most handlers use extended sub ids through RegisterEx, while the summon timer
 * uses a plain opcode through Register. Each handler overwrites only its own fields and then fires
 * Changed. Sub id 0x44 reads nothing and fires PcCouponOpen instead.
 */
namespace L2.State.Status;

using L2.Net.Game;
using L2.Net.Wire;

public sealed class StatusExtraState
{
    public int RegenSeconds;
    public int RegenTick;
    public double RegenAmount;
    public DateTime RegenAt;
    public int Vitality;
    public int RecomLeft;
    public int RecomHave;
    public int RecomBonusTime;
    public int RecomBonusVal;
    public int RecomBonusType;
    public int NevitPoints;
    public int NevitEffectSeconds;
    public int NevitTime;
    public bool NevitRunning;
    public int PcPoints;
    public int PcAdd;
    public int PcPeriod;
    public int PcHoursLeft;
    public int PcColor;
    public int PcShowTime3;
    public int BuffEventType;
    public int BuffEventValue;
    public int BuffEventState;
    public int BuffEventEnd;
    public int CompassZone;
    public int SummonMaxTime;
    public int SummonRemain;

    /// <summary>
    /// Starts as an empty array rather than null, so readers can use it before any packet arrives.
    /// </summary>
    public byte[] UiKeys = Array.Empty<byte>();

    public event Action? Changed;
    public event Action? PcCouponOpen;

    internal void Raise() => Changed?.Invoke();
    internal void RaiseCoupon() => PcCouponOpen?.Invoke();
}

internal static class StatusExtraPackets
{
    public static void Register(GameSession s)
    {
        var n = s.Net;
        // Captured by every handler closure, so later packets all update this same instance.
        var x = s.StatusExtra;
        n.RegisterEx(0x01, _ =>
        {
            _.ReadD(); // objectId
            x.RegenSeconds = _.ReadD();
            x.RegenTick = _.ReadD();
            x.RegenAmount = _.ReadF();
            // Stamped with the local arrival time in UTC, not a time taken from the packet.
            x.RegenAt = DateTime.UtcNow;
            x.Raise();
        });
        n.RegisterEx(0xA0, _ => { x.Vitality = _.ReadD(); x.Raise(); });
        n.RegisterEx(0xC9, _ =>
        {
            x.RecomLeft = _.ReadD();
            x.RecomHave = _.ReadD();
            x.RecomBonusTime = _.ReadD();
            x.RecomBonusVal = _.ReadD();
            x.RecomBonusType = _.ReadD();
            x.Raise();
        });
        n.RegisterEx(0xDF, _ => { x.NevitPoints = _.ReadD(); x.Raise(); });
        n.RegisterEx(0xE0, _ => { x.NevitEffectSeconds = _.ReadD(); x.Raise(); });
        n.RegisterEx(0xE1, _ =>
        {
            // A byte is read before the int here, and this order must match the packet layout.
            x.NevitRunning = _.ReadC() != 0;
            x.NevitTime = _.ReadD();
            x.Raise();
        });
        n.RegisterEx(0x32, _ =>
        {
            x.PcPoints = _.ReadD();
            x.PcAdd = _.ReadD();
            x.PcPeriod = _.ReadC();
            x.PcHoursLeft = _.ReadD();
            x.PcColor = _.ReadC();
            x.PcShowTime3 = _.ReadD();
            x.Raise();
        });
        n.RegisterEx(0x44, _ => x.RaiseCoupon());
        n.RegisterEx(0xDB, _ =>
        {
            x.BuffEventType = _.ReadD();
            x.BuffEventValue = _.ReadD();
            x.BuffEventState = _.ReadD();
            x.BuffEventEnd = _.ReadD();
            x.Raise();
        });
        n.RegisterEx(0x33, _ => { x.CompassZone = _.ReadD(); x.Raise(); });
        n.Register(0xD1, _ => { x.SummonMaxTime = _.ReadD(); x.SummonRemain = _.ReadD(); x.Raise(); });
        n.RegisterEx(0x70, _ =>
        {
            var cnt = _.ReadD();
            // A count that is zero, negative or larger than the remaining bytes yields an empty
            // array instead of a read. For example, cnt 10 with 6 bytes left clears UiKeys.
            x.UiKeys = cnt > 0 && cnt <= _.Remaining ? _.ReadB(cnt) : Array.Empty<byte>();
            x.Raise();
        });
    }
}
