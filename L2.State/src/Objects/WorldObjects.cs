using System;
using System.Collections.Generic;
using L2.State.Items;

namespace L2.State.Objects;

public sealed class WorldObjects
{
    /// <summary>The object with an id. A record of another type is replaced by a fresh one.</summary>
    public T GetOrAdd<T>(int id, out bool isNew) where T : WorldObject, new()
    {
        isNew = false;
        // Only a record of the requested type is reused. A same-id record of another type is
        // overwritten without a Disappeared event.
        if (All.TryGetValue(id, out var w) && w is T t) return t;
        var n = new T { ObjectId = id };
        All[id] = n;
        isNew = true;
        return n;
    }

    public readonly MyStats My = new();
    public readonly Dictionary<int, WorldObject> All = new();

    /// <summary>The player's own object. UI reads this instead of keeping a copy.</summary>
    public PlayerObject? Me;

    public event Action<WorldObject>? Appeared, Changed;
    public event Action<int>? Disappeared;
    public event Action? EnteredWorld;

    internal void RaiseAppeared(WorldObject o) => Appeared?.Invoke(o);
    internal void RaiseChanged(WorldObject o) => Changed?.Invoke(o);
    internal void RaiseEntered() => EnteredWorld?.Invoke();

    /// <summary>
    /// Disappeared fires only when the id was present, so removing an unknown id is silent.
    /// </summary>
    internal void Remove(int id) { if (All.Remove(id)) Disappeared?.Invoke(id); }
    /// <summary>
    /// Me is left out of the player count.
    /// </summary>
    public int CountPlayers() { var n = 0; foreach (var w in All.Values) if (w.Kind == ObjectKind.Player && w != Me) n++; return n; }
    public int CountNpcs() { var n = 0; foreach (var w in All.Values) if (w.Kind == ObjectKind.Npc) n++; return n; }
}
