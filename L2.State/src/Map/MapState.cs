using System;
using System.Collections.Generic;

namespace L2.State.Map;

/// <summary>Map extras: game clock, Seven Signs, party positions.</summary>
public sealed class MapState
{
    // GameTimeController: minute of the server's 24 h day and the day speed factor; the day is
    // counted up locally between packets.
    int _minute = -1, _daysPerDay = 6;
    DateTime _at;
    /// <summary>
    /// Before any packet the minute reads as 720. Example: at 6 days per day, 600 s after minute
    /// 720 gives 720 + 600·6·1440/86400 = 780.
    /// </summary>
    public bool HasTime => _minute >= 0;
    /// <summary>Current minute of the server day, counted up since the last GameTimeController.</summary>
    public int GameMinute => _minute < 0 ? 12 * 60
        : (int)((_minute + (DateTime.UtcNow - _at).TotalSeconds * _daysPerDay * 24 * 60 / 86400.0) % 1440 + 1440) % 1440;
    /// <summary>
    /// A zero or negative day factor falls back to 6.
    /// </summary>
    internal void SetTime(int minute, int daysPerDay)
    { _minute = minute; _daysPerDay = daysPerDay > 0 ? daysPerDay : 6; _at = DateTime.UtcNow; }

    /// <summary>Seven Signs current period.</summary>
    public int SevenSigns;

    /// <summary>objid → (x,y,z) of our party members.</summary>
    public readonly Dictionary<int, (int X, int Y, int Z)> PartyPos = new();
}
