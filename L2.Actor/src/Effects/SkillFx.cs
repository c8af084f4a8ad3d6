/*
 * Turns each skill cast raised by the game session's Cast event, or passed to CastScene, into
 * timed visual effects on the caster and the target. Init loads a table of skill entries and a
 * borrow map, then subscribes OnCast; both entry points feed Begin. Begin cancels the caster's
 * pending cast-phase work and queues spawn, stop, kill and release jobs stamped with absolute
 * Time.time values. Update runs due jobs each frame: Release queues the preshot, shot, union and
 * hit effects, Launch moves flying ones along an FxMove path, and Put places the rest on a Body
 * resolved by View. Live cast-phase objects are kept per caster in _casting, and _busy records
 * when each caster's sequence ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ClientActorView = L2.Actor.Presence.ActorView;
using ClientActorDirector = L2.Actor.Presence.ActorDirector;
using ClientCharacterRig = L2.Actor.Model.CharacterRig;
using ClientMiniJson = L2.Data.Common.MiniJson;

namespace L2.Actor.Effects
{
    // ============================================================================
    // 【技能特效】服务器说“谁在施放、打谁、什么时候打中”，只说了人。这里补上人做的那几下：
    // 读条时身上那圈、举手时的光、释放时从手里飞出去的东西、命中时冒出的光。
    //
    // 特效库做不了的效果只记账，不乱猜。
    //
    // 一条效果什么时候出现，由它自己掌管：
    //   施法    → 读条开始
    //   引导    → 读条开始
    //   预放出  → 读条结束、举手之后
    //   放出    → 同上（飞行的在飞行时间内飞到目标）
    //   联合放出 → 同上
    //   打中    → 放出之后再过飞行时间
    // ============================================================================
    public sealed class SkillFx : MonoBehaviour
    {
        public static SkillFx Instance;               // 一套就够：技能特效不是每人一份

        /// <summary>总开关：关掉它就不放任何技能光效（对照看“没光效”时的样子）。默认开着。</summary>
        public static bool On = true;

        /// <summary>施法者自己身上贴地的那种光（圆柱、off 高度 ≤ -0.9）的亮度倍数。
        ///   1 就是和别人一样亮；默认 0.35——要更亮就往上加，想让它几乎看不见就减。</summary>
        public static float FeetBright = 0.35f;

        /// <summary>日志：每个动作判了什么，出了什么 / 为什么没出。抓 bug 的眼睛。</summary>
        public static bool Log = true;

        /// <summary>
        /// Camera used by Near for the distance cut; when null, Camera.main is used instead.
        /// </summary>
        public Camera Cam;
        /// <summary>
        /// Largest camera distance, in world units, at which OnCast effects are shown; Near
        /// compares it squared.
        /// </summary>
        public float MaxDistance = 1500f;

        /// <summary>
        /// Seconds after the hit time at which KillCast removes the cast-phase objects.
        /// </summary>
        const float CastFxKillAfter = 0.02f;

        L2.State.GameSession _s;
        ClientActorDirector _dir;
        /// <summary>
        /// Skill id to entry, filled by Load; it stays null until Init runs, so OnCast, CastScene
        /// and FlyTimeOf do nothing before then.
        /// </summary>
        Dictionary<int, Entry> _table;

        /// <summary>
        /// Pending jobs in insertion order; Update scans the whole list each frame rather than
        /// sorting it by time.
        /// </summary>
        readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// Cast and channel objects spawned for each caster, so a new cast or KillCast can remove
        /// them; Begin replaces the list on every new cast.
        /// </summary>
        readonly Dictionary<int, List<GameObject>> _casting = new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// Time.time at which each caster's current effect sequence is expected to end.
        /// </summary>
        readonly Dictionary<int, float> _busy = new Dictionary<int, float>();
        /// <summary>
        /// Effect names already reported by Missing, so each one is logged once.
        /// </summary>
        readonly HashSet<string> _missing = new HashSet<string>();
        /// <summary>
        /// Static, so bodies registered through AddBody are visible to every instance, and View
        /// checks them before the director.
        /// </summary>
        static readonly Dictionary<int, Body> _extra = new Dictionary<int, Body>();

        /// <summary>
        /// Must run before casts arrive; when clientDataDir is null, the JSON paths become relative
        /// paths.
        /// </summary>
        public void Init(L2.State.GameSession s, ClientActorDirector dir, string clientDataDir)
        {
            _s = s; _dir = dir;
            Instance = this;
            Load(Path.Combine(clientDataDir ?? "", "Effects", "技能特效.json"));
            LoadMap(Path.Combine(clientDataDir ?? "", "Effects", "技能特效对照.json"));
            // OnDestroy removes this handler; calling Init twice would subscribe it twice.
            _s.Skills.Cast += OnCast;
        }

        /// <summary>登记一个不在 ActorDirector 里的角色，技能光效才找得到它。</summary>
        public static void AddBody(int id, Body b) => _extra[id] = b;
        /// <summary>
        /// After removal, View falls back to the director for this id.
        /// </summary>
        public static void RemoveBody(int id) => _extra.Remove(id);

        /// <summary>这个施法者要忙到什么时候（也供外面算这次读条）。</summary>
        public float BusyUntil(int casterId) => _busy.TryGetValue(casterId, out var u) ? u : 0f;

        /// <summary>这个技能的飞行耗时（秒）。0 = 没有飞行的放出效果。</summary>
        public float FlyTimeOf(int skillId, int level)
        {
            // Goes through Find, so a borrowed entry's fly time is returned.
            if (_table == null || !Find(skillId, level, out var e, out _)) return 0f;
            // Fly is set only in Load, so a positive result needs a shot item with an explicit on
            // of 0, no tgt, and a positive fly value.
            foreach (var it in e.Shot) if (it.Fly) return e.FlyTime;
            return 0f;
        }

        void OnDestroy()
        {
            if (_s != null) _s.Skills.Cast -= OnCast;
            if (Instance == this) Instance = null;
        }

        // ------------------------------------------------------------------
        // 读表
        // ------------------------------------------------------------------
        sealed class Item
        {
            public string Fx;                  // 原版 fx 小名，如 "FX_Skill_Heal_Cast_001"
            public string Bone;                // 挂在哪根骨头上（没写就按 on 找）
            public int On;                     // 原版 on：2 右手 / 3 左手 / 7 头顶再高一个身高 / 其余身体碰撞高度处
            public bool Tgt;                   // 放在目标身上
            public bool Cyl;                   // off 按身体碰撞的粗细×高矮放大
            public bool Abs;                   // 绝对方向：不跟角色朝向，也不跟着角色走
            public bool Multi;                 // 多段打中（有些技能的 Shot/Union 里有 1→4、1→7 的这种）。暂时当一段。
            public bool Fly;                   // 这条是从施法者飞出去的（Shot，没写 tgt，on 是施法者身上的）
            public Vector3 Off;
            public float Delay;
            /// <summary>rot=(x, y, z)（原版度）。没写就 Abs ? 世界正的 : 角色朝。</summary>
            public Vector3? Rot;
            public float Scale = 1f;
        }

        /// <summary>
        /// One skill's effects grouped by phase; Begin schedules Cast and Channel, and Release
        /// schedules the other four lists.
        /// </summary>
        sealed class Entry
        {
            public readonly List<Item> Cast = new List<Item>();
            public readonly List<Item> Channel = new List<Item>();
            public readonly List<Item> Preshot = new List<Item>();
            public readonly List<Item> Shot = new List<Item>();
            public readonly List<Item> Union = new List<Item>();
            public readonly List<Item> Hit = new List<Item>();
            /// <summary>
            /// Seconds a flying shot takes to reach the target; when the entry has a flying shot,
            /// every Hit item is also delayed by this.
            /// </summary>
            public float FlyTime;
        }

        /// <summary>
        /// A queued action; At is an absolute Time.time, and which fields matter depends on What.
        /// </summary>
        sealed class Job
        {
            public float At;
            public Act What;
            public int Caster;
            public int Target;
            public Vector3 TargetPos;
            public Entry E;
            public Item It;
            /// <summary>
            /// Lifetime passed to FxLibrary.Spawn: positive for cast-phase effects, -1 for effects
            /// queued by Add.
            /// </summary>
            public float Hold;
            /// <summary>
            /// Marks cast-phase spawns, which Begin may cancel and whose objects Update records in
            /// _casting.
            /// </summary>
            public bool ToCast;
            /// <summary>
            /// Passed to Put so the effect goes on the target even when the item lacks tgt.
            /// </summary>
            public bool ForceTarget;
        }

        /// <summary>
        /// Update treats Impact as a no-op, and nothing in this class queues it.
        /// </summary>
        enum Act
        {
            Spawn,
            StopCast,
            KillCast,
            Release,
            Impact,
        }

        void Load(string path)
        {
            // The table is reset first, so a missing or broken file leaves an empty or partly
            // filled table instead of null.
            _table = new Dictionary<int, Entry>();
            if (!File.Exists(path)) { Debug.Log("[技能特效] 没有 " + path); return; }
            try
            {
                var root = ClientMiniJson.Parse(File.ReadAllText(path));
                var skills = ClientMiniJson.O(root, "skills");
                if (skills == null) return;
                foreach (var kv in skills)
                {
                    // Keys that are not integers are skipped silently.
                    if (!int.TryParse(kv.Key, out int id)) continue;
                    var body = kv.Value as Dictionary<string, object>;
                    if (body == null) continue;
                    // fly must be a JSON double; any other type gives 0, and then no item becomes
                    // a flying shot.
                    var e = new Entry { FlyTime = body.TryGetValue("fly", out var f2) && f2 is double ddf ? (float)ddf : 0f };
                    Read(body, "cast", e.Cast); Read(body, "channel", e.Channel);
                    Read(body, "preshot", e.Preshot); Read(body, "shot", e.Shot);
                    Read(body, "union", e.Union); Read(body, "hit", e.Hit);
                    // Example: with fly 0.6, a shot item with on 0 and no tgt flies, while the
                    // same item with the default on of 9 is placed at the caster.
                    foreach (var it in e.Shot) it.Fly = !it.Tgt && it.On == 0 && e.FlyTime > 0;
                    _table[id] = e;
                }
                Debug.Log($"[技能特效] 第 2 版 技能 {_table.Count} 个");
            }
            catch (Exception ex) { Debug.LogWarning("[技能特效] 读不起来：" + ex.Message); }
        }

        /// <summary>借光效对照：技能 id → 借用的光效 id（或按等级分的 {等级 → id}）。</summary>
        Dictionary<string, object> _map;

        void LoadMap(string path)
        {
            // The map starts empty, so Find can probe it even when the file is absent or fails to
            // parse.
            _map = new Dictionary<string, object>();
            if (!File.Exists(path)) { Debug.Log("[技能特效] 没有 " + path); return; }
            try
            {
                var root = ClientMiniJson.Parse(File.ReadAllText(path));
                var m = ClientMiniJson.O(root, "map");
                if (m != null) _map = m;
                Debug.Log($"[技能特效] 借光效对照 {_map.Count} 个");
            }
            catch (Exception ex) { Debug.LogWarning("[技能特效] 对照读不起来：" + ex.Message); }
        }

        static void Read(Dictionary<string, object> o, string key, List<Item> into)
        {
            var arr = ClientMiniJson.A(o, key);
            if (arr == null) return;
            foreach (var v in arr)
            {
                var d = v as Dictionary<string, object>;
                if (d == null) continue;
                // on defaults to 9, which AttachPoint treats as the body's collision-height point.
                var it = new Item { Fx = ClientMiniJson.S(d, "fx"), On = ClientMiniJson.I(d, "on", 9), Bone = ClientMiniJson.S(d, "bone") };
                // cyl defaults to true, so offsets scale with body size unless an item says
                // otherwise.
                it.Tgt = B(d, "tgt", false); it.Cyl = B(d, "cyl", true); it.Abs = B(d, "abs", false);
                it.Multi = B(d, "multi", false);
                // Scale and delay keep their defaults (1 and 0) unless the value is a positive
                // double.
                if (d.TryGetValue("scale", out var sc) && sc is double ds && ds > 0) it.Scale = (float)ds;

                if (d.TryGetValue("delay", out var dl) && dl is double dd && dd > 0) it.Delay = (float)dd;
                var off = ClientMiniJson.A(d, "off");
                // Arrays shorter than three are ignored, and elements past the third are not read.
                if (off != null && off.Count >= 3) it.Off = new Vector3(Num(off[0]), Num(off[1]), Num(off[2]));
                var rot = ClientMiniJson.A(d, "rot");
                if (rot != null && rot.Count >= 3) it.Rot = new Vector3(Num(rot[0]), Num(rot[1]), Num(rot[2]));
                // Items without an fx name are dropped, so every stored item has a name to spawn.
                if (!string.IsNullOrEmpty(it.Fx)) into.Add(it);
            }
        }

        static bool B(Dictionary<string, object> d, string k, bool def) => d.TryGetValue(k, out var v) && v is bool b ? b : def;
        /// <summary>
        /// Accepts a double or a long; anything else, including a string, becomes 0.
        /// </summary>
        static float Num(object v) => v is double dbl ? (float)dbl : v is long lng ? lng : 0f;
        // ------------------------------------------------------------------
        // 施法
        // ------------------------------------------------------------------
        bool Find(int skillId, int level, out Entry e, out int fxId)
        {
            fxId = skillId;
            // Map keys are strings, so the skill id is looked up in text form; the level lookup
            // below works the same way.
            if (_map != null && _map.TryGetValue(skillId.ToString(), out var v))
            {
                // 借光效：直接给 id，或按等级给 id
                int to = -1;
                if (v is double dd) to = (int)dd;
                else if (v is long ll) to = (int)ll;
                else if (v is Dictionary<string, object> d
                         && d.TryGetValue(level.ToString(), out var lv))
                    to = lv is double dx ? (int)dx : lv is long lx ? (int)lx : -1;
                // A borrow only counts when the borrowed id is positive and present in the table.
                // Example: a map entry "100" → {"3": 200} gives level 3 the entry of skill 200,
                // while level 4 finds no key and falls back to skill 100's own entry.
                if (to > 0 && _table.TryGetValue(to, out e)) { fxId = to; return true; }
            }
            return _table.TryGetValue(skillId, out e);
        }

        void OnCast(L2.State.Skills.CastInfo c)
        {
            if (!On || _table == null) return;
            // 有弹道模板的技能由 ShotSkills 管，
            //   否则特效会出现两套
            if (ShotSkills.IsShot(c.SkillId)) return;
            // Skills that ShotSkills reports are skipped; for the rest, the target position is
            // converted through WorldCoords.ToUnity.
            Begin(c.SkillId, c.Level, c.CasterId, c.TargetId,
                  L2.World.Coords.WorldCoords.ToUnity(c.TargetX, c.TargetY, c.TargetZ), c.HitTimeMs, false);
        }

        /// <summary>场景自带技能：不走 OnCast，
        ///   也不用全局那道 MaxDistance——场景就是放给这一屏的人看的，远一些也要演。</summary>
        public void CastScene(int casterId, int targetId, int skillId, int level, int hitTimeMs)
        {
            // Same gates as OnCast, but without the ShotSkills check or the distance check.
            if (!On || _table == null) return;
            // Uses the target's current position, then the caster's, then the world origin if
            // neither body is found.
            var tv = View(targetId) ?? View(casterId);
            Begin(skillId, level, casterId, targetId, tv != null ? tv.T.position : Vector3.zero,
                  hitTimeMs, true);
        }
        void Begin(int skillId, int level, int casterId, int targetId, Vector3 tpos, int hitTimeMs,
                   bool anyDistance)
        {
            var c = new L2.State.Skills.CastInfo { SkillId = skillId, Level = level,
                CasterId = casterId, TargetId = targetId, HitTimeMs = hitTimeMs };

            // Negative hit times clamp to 0. Example: HitTimeMs 1500 gives cast = 1.5 seconds.
            float cast = Mathf.Max(0, c.HitTimeMs / 1000f);

            if (!Find(c.SkillId, c.Level, out var e, out var fxId))
            {
                if (Log) Debug.Log($"[技能特效] {c.SkillId} 原版没有光效");
                // Even without effects, the caster is marked busy until the hit time, so BusyUntil
                // still answers for this cast.
                _busy[c.CasterId] = Time.time + cast;
                return;
            }

            var me = View(c.CasterId);
            if (Log) Debug.Log($"[技能特效] {c.SkillId}-{c.Level}" + (fxId != c.SkillId ? $"（借 {fxId}）" : "") + $" 施法{e.Cast.Count} 引导{e.Channel.Count} 预放{e.Preshot.Count} 放出{e.Shot.Count} 联合{e.Union.Count} 打中{e.Hit.Count} 读条{c.HitTimeMs}ms");
            // Skipped only when both points are beyond MaxDistance: the caster, or tpos when the
            // caster has no body, and tpos itself. This return comes before the cancel below, so
            // the caster's earlier jobs and _busy stay as they were.
            if (!anyDistance)
                if (!Near(me != null ? me.T.position : tpos) && !Near(tpos)) return;

            // 连发 / 顶掉上一个的时候，上一次的还站在那儿就永远灭不掉。
            //   这个施法者还没到点的读条光效、停读条、收读条光效和放出都撤掉
            _jobs.RemoveAll(x => x.Caster == c.CasterId
                                && (x.What == Act.StopCast || x.What == Act.Release || x.What == Act.KillCast
                                    || (x.What == Act.Spawn && x.ToCast)));
            // Removes only pending cast-phase work; effects already queued by an earlier Release
            // are left to play out.
            KillCasting(c.CasterId);

            // 举手 / 最终放出一齐按命中时间算
            float lead = me != null ? me.ReleaseLead : 0f;
            // Example: cast 1.5 with ReleaseLead 0.4 gives total 1.9; a cast item with delay 0.2
            // spawns at now + 0.2 and is held max(0.3, 1.7) = 1.7 seconds, ending at the release.
            float total = cast + lead;
            float now = Time.time;

            // A fresh list, so this cast's objects are never mixed with the previous cast's.
            _casting[c.CasterId] = new List<GameObject>();
            foreach (var it in e.Cast)    Sched(now + it.Delay, it, c, tpos, e, Mathf.Max(0.3f, total - it.Delay), true);
            foreach (var it in e.Channel) Sched(now + it.Delay, it, c, tpos, e, Mathf.Max(0.3f, total - it.Delay), true);
            // 读条光效可以比放出早一点停下（StopLead）
            float stopAt = cast + (me != null ? me.StopLead : lead);
            // Without a body both leads are 0, so stopAt equals total and no StopCast is queued; a
            // StopLead smaller than ReleaseLead stops the loop early.
            if (stopAt < total - 0.01f) _jobs.Add(new Job { At = now + Mathf.Max(0f, stopAt), What = Act.StopCast, Caster = c.CasterId });
            // Queued for every cast whatever the leads; it removes the _casting list that
            // StopCasting reads.
            _jobs.Add(new Job { At = now + cast + CastFxKillAfter,  What = Act.KillCast,  Caster = c.CasterId });
            // The job carries the target id, position and entry, so the later phases don't need
            // the CastInfo.
            _jobs.Add(new Job { At = now + total, What = Act.Release,  Caster = c.CasterId, Target = c.TargetId, TargetPos = tpos, E = e });
            bool fly = false;
            foreach (var it in e.Shot) if (it.Fly) fly = true;
            float releaseFull = me != null ? me.ReleaseFull : 0f;
            // Example: cast 1.5, lead 0.4, a flying shot with FlyTime 0.6 and ReleaseFull 0.8 give
            // now + 1.5 + max(1.0, 0.8) + 0.15 = now + 2.65.
            _busy[c.CasterId] = now + cast + Mathf.Max(lead + (fly ? e.FlyTime : 0f), releaseFull) + 0.15f;
        }

        void Sched(float at, Item it, L2.State.Skills.CastInfo c, Vector3 tpos, Entry e, float hold, bool toCast)
        {
            _jobs.Add(new Job { At = at, What = Act.Spawn, It = it, Caster = c.CasterId,
                                Target = c.TargetId, TargetPos = tpos, E = e, Hold = hold, ToCast = toCast });
        }

        void Update()
        {
            // Jobs appended while this loop runs, such as those from Release, are checked in the
            // same pass, so zero-delay effects appear in the release frame.
            for (int i = 0; i < _jobs.Count; i++)
            {
                var j = _jobs[i];
                if (Time.time < j.At) continue;
                // Removing the job before dispatch and stepping the index back keeps the scan on
                // the next element, so no job runs twice.
                _jobs.RemoveAt(i--);
                switch (j.What)
                {
                    case Act.Spawn:
                        // Flying items go to Launch and are never tracked in _casting.
                        if (j.It.Fly) { Launch(j.It, j); break; }
                        var go = Put(j.It, j.Caster, j.Target, j.TargetPos, j.Hold, j.ForceTarget);
                        // Only cast-phase spawns are recorded; the list is recreated if
                        // KillCasting has already removed it, so late spawns can still be killed
                        // by the next cast.
                        if (go != null && j.ToCast)
                        {
                            if (!_casting.TryGetValue(j.Caster, out var l2)) _casting[j.Caster] = l2 = new List<GameObject>();
                            l2.Add(go);
                        }
                        break;
                    case Act.StopCast: StopCasting(j.Caster); break;
                    case Act.KillCast: KillCasting(j.Caster); break;
                    case Act.Release: Release(j); break;
                    case Act.Impact: break;
                }
            }
        }

        /// <summary>
        /// Runs at the release time; Preshot and Shot stay on the caster, while Union and Hit are
        /// forced onto the target.
        /// </summary>
        void Release(Job j)
        {
            float t = Time.time;
            bool fly = false;

            foreach (var it in j.E.Preshot) Add(t + it.Delay, it, j, false);
            foreach (var it in j.E.Shot) { if (it.Fly) fly = true;  Add(t + it.Delay, it, j, false); }
            foreach (var it in j.E.Union) Add(t + it.Delay, it, j, true);
            // Hit items wait for the flight only when at least one shot item flies. Example:
            // FlyTime 0.6 and a hit delay of 0.1 spawn the hit at release + 0.7.
            float hit = t + (fly ? j.E.FlyTime : 0f);
            foreach (var it in j.E.Hit) Add(hit + it.Delay, it, j, true);
        }

        /// <summary>排一下放出后的效果（瞬发，hold = -1）。</summary>
        /// <param name="forceTarget">联合/命中这两段本来就在目标身上：不管原版写没写 tgt，一律放到目标身上。</param>
        void Add(float at, Item it, Job j, bool forceTarget)
        {
            // Hold -1 marks these as one-shot effects; Put then attaches a follower only when
            // FxLibrary.CoordFollow is set.
            _jobs.Add(new Job { At = at, What = Act.Spawn, It = it, Caster = j.Caster,
                                Target = j.Target, TargetPos = j.TargetPos, E = j.E, Hold = -1f,
                                ForceTarget = forceTarget });
        }

        void Launch(Item it, Job j)
        {
            var me = View(j.Caster);
            var tv = View(j.Target);
            // Tries the named bone first, then the right weapon bone; without a caster body, no
            // bone is used.
            var bone = me != null ? FindBone(me, it.Bone) ?? FindBone(me, "Weapon_R_Bone") : null;
            // The offset is added only when no bone was found; with no caster body, the flight
            // starts at the stored target position plus the offset.
            var from = bone != null ? bone.position : (me != null ? Center(me) : j.TargetPos) + Offset(it, me, me != null ? me.T.rotation : Quaternion.identity);
            // A missing target body gives a fixed end point 23 units above the stored target
            // position.
            var to = tv != null ? Center(tv) : j.TargetPos + Vector3.up * 23f;
            Vector3 d = to - from;
            // A near-zero direction keeps the identity rotation instead of calling LookRotation on
            // a zero vector.
            var rot = d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d.normalized, Vector3.up) : Quaternion.identity;

            // Lifetime is the flight time plus 0.5 seconds.
            var go = FxLibrary.Spawn(it.Fx, from, rot, j.E.FlyTime + 0.5f, it.Scale, 1f);
            if (go == null) { Missing(it.Fx); return; }

            var mv = go.AddComponent<FxMove>();
            mv.From = from; mv.To = to; mv.Duration = j.E.FlyTime;
            if (tv != null)
            {
                mv.Target = tv.T;                                    // 飞到一半目标挪了，它跟着上去（箭追的意思）
                // Keeping the offset from the target's root lets FxMove aim at the same point on
                // the target after it moves.
                mv.TargetOffset = to - tv.T.position;
            }
        }

        /// <summary>有持续期的（挂在身上转圈）hold>0；瞬发（打头上一下）hold 为 -1。</summary>
        GameObject Put(Item it, int casterId, int targetId, Vector3 targetPos, float hold, bool forceTarget)
        {
            // forceTarget places the item on the target even when tgt is false.
            bool fromTarget = it.Tgt || forceTarget;                  // forceTarget 压掉一次 tgt 的缺省
            var mine = View(casterId);
            var view = fromTarget ? View(targetId) : mine;

            Transform follow = null;
            Vector3 pos; Quaternion rot;
            bool foot;                                               // off 的高度可能是负数"踩在地上"
            // If the caster body is gone, caster-side items are dropped; if the target body is
            // gone, the effect lands 23 units above the stored target position, with no rotation
            // and no follow.
            if (view == null)
            {
                // 施法者不在了：没地方放
                if (!fromTarget) return null;
                // 目标不在了（演出期间被清掉也一定有）—— 落到目标最后的位置
                pos = targetPos + Vector3.up * 23f;
                rot = Quaternion.identity;
            }
            else
            {
                rot = view.T.rotation;
                // 放在目标身上的：朝向施法者
                if (fromTarget && mine != null && mine.T != view.T)
                {
                    var dir = mine.T.position - view.T.position;
                    dir.y = 0f;
                    // Faces the caster only when the horizontal gap is over 1 unit; otherwise the
                    // target's own rotation remains.
                    if (dir.sqrMagnitude > 1f) rot = Quaternion.LookRotation(dir.normalized, Vector3.up);
                }
                pos = AttachPoint(view, it, out follow) + Offset(it, view, rot);
            }

            // rot：固定的转角。Abs 的直接用世界角，否则叠在角色朝向上
            if (it.Rot.HasValue)
            {
                // X and z are negated when building the Unity rotation; with Abs the angle is
                // world-based, otherwise it is applied after the facing.
                var q = Quaternion.Euler(-it.Rot.Value.x, it.Rot.Value.y, -it.Rot.Value.z);
                rot = it.Abs ? q : rot * q;
            }
            else if (it.Abs) rot = Quaternion.identity;

            // 只压施法者自己身上贴地的那种圆柱光
            foot = !fromTarget && it.Cyl && it.Off.z <= -0.9f;
            // Dims only caster-side cylinder items whose height offset is -0.9 or lower, using
            // FeetBright as the brightness factor; target-side items keep full brightness.
            var go = FxLibrary.Spawn(it.Fx, pos, rot, hold, it.Scale, foot ? FeetBright : 1f);
            if (go == null) { Missing(it.Fx); return null; }

            // 人还在 → 在它上面继续转（技能跟着人走）
            if (view != null && !it.Abs)
                if (hold > 0 || FxLibrary.CoordFollow)
                {
                    // Abs items never follow; one-shot items follow only when
                    // FxLibrary.CoordFollow is set.
                    var fl = go.AddComponent<FxFollow>();
                    fl.Target = follow != null ? follow : view.T;        // 挂骨头的跟骨头转
                    // The offset is measured from the followed transform, a bone or the root, so
                    // the effect keeps its spawn position relative to it.
                    fl.Offset = pos - fl.Target.position;                // 跟到骨头上要扣掉那段骨头的位置
                }
            return go;
        }

        void Missing(string fx)
        {
            if (_missing.Add(fx))
                Debug.Log("[技能特效] 效果 " + fx + " 特效库建不起来（记账：拖光／光束／震屏等还没做）");
        }

        /// <summary>技能光效挂在哪儿：先按 bone 找骨，再按 on（2 右手 / 3 左手，7 头顶再高一个身高），
        ///   都没有就放在身体碰撞高度处。</summary>
        static Vector3 AttachPoint(Body v, Item it, out Transform follow)
        {
            // on values other than 2, 3 and 7, or hand values whose bones are missing, fall
            // through to Center.
            follow = null;
            if (!string.IsNullOrEmpty(it.Bone))
            {
                var b = FindBone(v, it.Bone);
                if (b != null) { follow = b; return b.position; }
            }
            // The left hand falls back to the shield bone when the left weapon bone is missing;
            // the right hand has no fallback.
            if (it.On == 2 || it.On == 3)
            {
                var b = FindBone(v, it.On == 2 ? "Weapon_R_Bone" : "Weapon_L_Bone")
                        ?? (it.On == 3 ? FindBone(v, "Shield_L_Bone") : null);
                if (b != null) { follow = b; return b.position; }
            }
            // Example: ColH 30 puts on-7 effects 60 units above the feet.
            if (it.On == 7) return v.T.position + Vector3.up * 2f * H(v);
            return Center(v);
        }

        /// <summary>off=(x, y, z) 换到角色坐标系：x 沿朝向、y 横向、z 高。
        ///   圆柱的横向/纵向按身体碰撞半径放大，高按身体碰撞高度放大。</summary>
        static Vector3 Offset(Item it, Body v, Quaternion facing)
        {
            // A zero offset skips the scaling and the rotation.
            if (it.Off == Vector3.zero) return Vector3.zero;
            float hs = 1f, hh = 1f;
            // Scaling applies only with cyl and a body that has an object; otherwise off is used
            // as-is in world units.
            if (it.Cyl && v != null && v.HasObj)
            {
                hs = Mathf.Max(4f, v.ColR);      // 身体碰撞半径
                hh = H(v);                       // 身体碰撞高度（= 头顶）
            }
            // Example: off (1, 0, -1) with ColR 8 and ColH 30 gives local (0, -30, 8), that is 8
            // units forward and 30 down, before the facing turns it.
            return facing * new Vector3(it.Off.y * hs, it.Off.z * hh, it.Off.x * hs);
        }

        /// <summary>身体碰撞高度（= 头顶）。没读到就拿 23。</summary>
        static float H(Body v) => v != null && v.HasObj ? Mathf.Max(10, v.ColH) : 23f;

        /// <summary>脚下往上一个身体碰撞高度的位置。</summary>
        static Vector3 Center(Body v) => v.T.position + Vector3.up * H(v);

        // ------------------------------------------------------------------
        // 身体碰撞 / 挂骨
        // ------------------------------------------------------------------

        /// <summary>按整根名字在当前显示的骨骼树里找：先精确，再不分大小写。</summary>
        static Transform FindBone(Body v, string name)
        {
            // Empty names return null, which lets Launch fall through to its default bone.
            if (string.IsNullOrEmpty(name)) return null;
            // 有表现层的：Fine 在显示就用 Fine，否则用 Orig
            var r = v.Rig;
            // For director-backed bodies the Rig field is ignored; a view without an LOD object
            // yields no bone.
            if (v.View != null)
            {
                var lod = v.View.Lod;
                if (lod == null) return null;
                r = lod.Fine != null && lod.Fine.gameObject.activeInHierarchy ? lod.Fine : lod.Orig;
            }
            if (r == null) return null;
            // Exact match first; the case-insensitive pass is a linear scan over all bones.
            if (r.Bones.TryGetValue(name, out var t) && t != null) return t;
            foreach (var kv in r.Bones)
                if (kv.Value != null && string.Equals(kv.Key, name, System.StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        // ------------------------------------------------------------------
        // 身体碰撞
        // ------------------------------------------------------------------

        /// <summary>编号对应的身体：先看外面登记的，再看 ActorDirector 里的。</summary>
        Body View(int id)
        {
            if (id == 0) return null;
            // A registered entry wins even when its transform is gone: the result is then null,
            // and the director is not consulted.
            if (_extra.TryGetValue(id, out var b))
                return b != null && b.T != null ? b : null;
            // Each call builds a new Body from the view, so collision sizes and leads are read
            // fresh.
            return _dir != null && _dir.Views.TryGetValue(id, out var v) && v != null ? FromView(v) : null;
        }

        /// <summary>
        /// Rig is left unset; FindBone reaches the bones through View.Lod instead.
        /// </summary>
        static Body FromView(ClientActorView v) => new Body
        {
            T = v.transform, View = v,
            HasObj = v.Obj != null,
            ColR = v.Obj != null ? v.Obj.CollisionRadius : 0f,
            ColH = v.Obj != null ? v.Obj.CollisionHeight : 0f,
            ReleaseLead = v.ReleaseLead,
            StopLead = v.CastFxStopLead,
            ReleaseFull = v.ReleaseFull,
        };

        /// <summary>
        /// What the effects need from an actor: the root transform, a view or rig for bones,
        /// collision radius and height, and the leads Begin uses for timing.
        /// </summary>
        public sealed class Body { public Transform T; public ClientActorView View; public ClientCharacterRig Rig; public bool HasObj; public float ColR, ColH, ReleaseLead, StopLead, ReleaseFull; }

        // ------------------------------------------------------------------

        /// <summary>停掉施法者身上读条的那一圈。</summary>
        void StopCasting(int casterId)
        {
            // Stops the effects but keeps the list, so a later KillCasting can still remove the
            // objects.
            if (!_casting.TryGetValue(casterId, out var list)) return;
            foreach (var g in list) FxLibrary.Stop(g);
        }

        void KillCasting(int casterId)
        {
            if (!_casting.TryGetValue(casterId, out var list)) return;
            foreach (var g in list) FxLibrary.Kill(g);
            // Once the entry is dropped, StopCasting for this caster does nothing until the next
            // cast.
            _casting.Remove(casterId);
        }

        bool Near(Vector3 p)
        {
            var cam = Cam != null ? Cam : Camera.main;
            // With no camera at all, every point counts as near.
            if (cam == null) return true;
            return (cam.transform.position - p).sqrMagnitude <= MaxDistance * MaxDistance;
        }
    }
}
