/*
 * Builds the point lists the map window draws from the current session: living NPCs that cannot be
 * attacked, and party members. Party members are placed from the map's party position table when
 * it has an entry, otherwise from their world object. It also declares the steps of the screen's
 * flow.
 */
using System.Collections.Generic;
using L2.Data;
using L2.State.Objects;
using L2.UI.Windows;
using UnityEngine;

namespace L2.Boot
{
    public sealed partial class GameScreen : MonoBehaviour
    {
        IEnumerable<MapWnd.Pt> MapNpcs()
        {
            // With no session both lists yield no points.
            if (_s == null) yield break;
            foreach (var o in _s.World.All.Values)
            {
                var npc = o as NpcObject;
                if (npc == null || npc.Attackable || npc.IsDead) continue;
                string name = Data.L2text.Names.Npc(npc.NpcId);
                // Falls back to the object's own name when the text table has no name for this NPC
                // id.
                if (string.IsNullOrEmpty(name)) name = npc.Name;
                yield return new MapWnd.Pt(npc.X, npc.Y, npc.Heading, name);
            }
        }

        IEnumerable<MapWnd.Pt> MapParty()
        {
            if (_s == null) yield break;
            foreach (var m in _s.Party.Members)
            {
                // The party table holds only coordinates, so these points get heading 0.
                if (_s.Map.PartyPos.TryGetValue(m.ObjectId, out var p))
                {
                    yield return new MapWnd.Pt(p.Item1, p.Item2, 0, m.Name);
                    continue;
                }
                // A member found in neither source gets no point.
                if (_s.World.All.TryGetValue(m.ObjectId, out var o))
                    yield return new MapWnd.Pt(o.X, o.Y, o.Heading, m.Name);
            }
        }

        enum Step
        {
            Download,
            Login,
            Connecting,
            Servers,
            Chars,
            Create,
            Entering,
            World,
        }
    }
}
