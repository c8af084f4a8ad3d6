using System.Collections;
using System.Collections.Generic;
using L2.Actor.Model;
using L2.State;
using L2.State.Combat;
using L2.State.Objects;
using L2.World.Coords;
using UnityEngine;

namespace L2.Actor.Presence
{
    /// <summary>Directs the ActorViews for a world: listens to World events and spawns/despawns,
    /// and wires the combat/social signals to the actor that triggered them.</summary>
    public sealed class ActorDirector : MonoBehaviour
    {
        GameSession _s;
        byte[] _playerGlb;
        readonly Dictionary<int, ActorView> _views = new Dictionary<int, ActorView>();
        readonly Dictionary<int, WorldObject> _deferredPlayers = new Dictionary<int, WorldObject>();
        bool _initialActorSequence;

        public CrowdLod Crowd;   // optional: nearby NPCs are drawn here instead of as their own rigs
        public System.Func<int, int, float?> Ground;
        public System.Func<int, int, int, float?> Geo;
        public System.Action<ActorView> OnSpawned;
        public System.Action InitialActorsReady;
        public IReadOnlyDictionary<int, ActorView> Views => _views;

        public void Init(GameSession session, byte[] playerGlb)
        {
            _s = session;
            _playerGlb = playerGlb;
            ActorView.OnChair = id => _s != null && _s.WorldExtra.SittingOn.ContainsKey(id);
            // 试穿窗开着时自己穿上试穿的物品，关窗换回原样
            ActorView.TryOn = () => _s.Preview.Open ? _s.Preview.Worn : null;
            _s.Preview.Changed += () => { if (_s.World.Me != null && _views.TryGetValue(_s.World.Me.ObjectId, out var v)) v.ApplyWeapons(); };
            _s.World.Appeared += OnAppeared;
            _s.World.Changed += OnChanged;
            _s.World.Disappeared += id =>
            {
                // Drop any deferred entry too, so a player who leaves during the burst is not
                // queued for later.
                _deferredPlayers.Remove(id);
                if (_views.TryGetValue(id, out var v))
                {
                    // Release the instance slot (so the GPU buffer is reused) — otherwise a despawn churn
                    // across zone changes walks the slot counter past the pre-allocated capacity.
                    if (v.Lod != null && Crowd != null) Crowd.Actors.Remove(v.Lod);
                    Object.Destroy(v.gameObject);
                    _views.Remove(id);
                }
            };
            // Combat signals -> the action visuals land on the right actor.
            _s.Combat.Attacked += a =>
            {
                if (_views.TryGetValue(a.AttackerId, out var av))
                    av.PlayAttack(WorldCoords.ToUnity(a.TargetX, a.TargetY, a.TargetZ));
                foreach (var h in a.Hits)
                    if (!h.Miss && _views.TryGetValue(h.TargetId, out var tv)) tv.PlayHurt();
            };
            _s.Skills.Cast += c =>
            {
                // Shot skills have a cast frame (animation + charge) AND a Shot event; the projectile
                // spells' effect comes from Shot, so don't also fire the Cast visual (projectile = second).
                if (L2.Actor.Effects.ShotSkills.IsShot(c.SkillId)) return;
                if (_views.TryGetValue(c.CasterId, out var av))
                    av.PlayCast(c.HitTimeMs, WorldCoords.ToUnity(c.TargetX, c.TargetY, c.TargetZ), c.SkillId);
            };
            // Social actions.
            _s.Social.Played += (id, social) => { if (_views.TryGetValue(id, out var v)) v.PlaySocial(social); };
            _s.Combat.Died += d => { if (_views.TryGetValue(d.ObjectId, out var v)) v.OnStateChanged(); };
            _s.Combat.Revived += id => { if (_views.TryGetValue(id, out var v)) v.OnStateChanged(); };
            // Prioritise the initial burst: NPCs first (nearest to the player), then the player,
            // then other players nearest-first. Async so the burst does not block the first rendered frame.
            var me = _s.World.Me;
            var npcs = new List<WorldObject>();
            var players = new List<WorldObject>();
            foreach (WorldObject o in _s.World.All.Values)
            {
                if (o is NpcObject) npcs.Add(o);
                else if (o != me) players.Add(o);
            }
            SortNearPlayer(npcs, me); SortNearPlayer(players, me);
            _initialActorSequence = true;
            StartCoroutine(SpawnInitial(npcs, me, players));
        }
        void OnAppeared(WorldObject o)
        {
            // While the initial burst runs, players are held back so they spawn after the NPCs and
            // the own player. The dictionary keeps only the latest object per id.
            if (_initialActorSequence && o is PlayerObject) { _deferredPlayers[o.ObjectId] = o; return; }
            Spawn(o);
        }
        void OnChanged(WorldObject o)
        {
            // A change for an id with no view counts as an appearance, so the deferral rule above
            // still applies.
            if (_views.TryGetValue(o.ObjectId, out var v)) v.OnStateChanged(); else OnAppeared(o);
        }
        static void SortNearPlayer(List<WorldObject> objects, WorldObject me)
        {
            // With no own player, objects are ordered by distance from the origin.
            int x = me != null ? me.X : 0, y = me != null ? me.Y : 0;
            objects.Sort((a, b) =>
            {
                // Squared distances are computed in long because int overflows: a 50000 offset
                // squares to 2.5e9, above int.MaxValue.
                long dax = (long)a.X - x, day = (long)a.Y - y;
                long dbx = (long)b.X - x, dby = (long)b.Y - y;
                return ((dax * dax) + (day * day)).CompareTo((dbx * dbx) + (dby * dby));
            });
        }
        IEnumerator SpawnInitial(List<WorldObject> npcs, WorldObject me, List<WorldObject> players)
        {
            int count = 0;
            foreach (WorldObject n in npcs)
            {
                // Re-read by id because the list is a snapshot taken before the yields. Objects
                // that left meanwhile are skipped, and replaced ones spawn from their current
                // state.
                if (_s.World.All.TryGetValue(n.ObjectId, out var current)) Spawn(current);
                // Spawn four per frame, so 10 NPCs take three frames (4, 4, 2).
                if (++count % 4 == 0) yield return null;
            }
            if (me != null && _s.World.All.TryGetValue(me.ObjectId, out var player)) Spawn(player);
            // Cleared before the deferred merge. Players appearing from here on spawn directly,
            // and Spawn's duplicate guard keeps the later loop from making a second view.
            _initialActorSequence = false;
            // Players that appeared during the burst were deferred; add each once so no ghost rig is created.
            foreach (WorldObject deferred in _deferredPlayers.Values)
                if (deferred != me && !players.Exists(x => x.ObjectId == deferred.ObjectId))
                    players.Add(deferred);
            _deferredPlayers.Clear();
            SortNearPlayer(players, me);
            count = 0;
            foreach (WorldObject p in players)
            {
                if (_s.World.All.TryGetValue(p.ObjectId, out var current)) Spawn(current);
                if (++count % 4 == 0) yield return null;
            }
            // Raised once, after NPCs, the own player and all deferred players have been
            // attempted.
            InitialActorsReady?.Invoke();
        }

        void Spawn(WorldObject o)
        {
            // Spawn does nothing for an id that already has a view, so repeated appearances are
            // harmless.
            if (o == null || _views.ContainsKey(o.ObjectId)) return;
            var go = new GameObject($"{o.Kind} {o.ObjectId} {o.Name}");
            go.transform.SetParent(transform, false);
            go.AddComponent<WorldObjectTag>().ObjectId = o.ObjectId;
            var view = go.AddComponent<ActorView>();
            // Ground/Geo are passed BEFORE Setup/SetupLod, which position the actor.
            view.Ground = Ground;
            view.Geo = Geo;
            CharacterRig c = null;
            if (Crowd != null && o is PlayerObject ch)
            {
                var rigs = RaceModels.Get(RaceModels.Key(ch.Race, ch.Sex, ch.BaseClass));
                view.SetupLod(o, Crowd.Add(go.transform, rigs.Item1, rigs.Item2, o.Name), rigs.Item2);
            }
            else if (Crowd != null && o is NpcObject nc && (c = NpcModels.Get(nc.NpcId)) != null)
                view.SetupLod(o, Crowd.Add(go.transform, null, c, o.Name), c);   // NPC model on the people crowd rig
            else
                view.Setup(o, o.Kind == ObjectKind.Player && _playerGlb != null ? _playerGlb : null);
            _views[o.ObjectId] = view;
            // IsMe is compared against World.Me at spawn time.
            view.IsMe = o == _s.World.Me;
            view.ApplyWeapons();
            OnSpawned?.Invoke(view);
        }
    }
}
