/*
 * Plays scripted cutscenes read from one JSON table keyed by scene id, moving a throwaway cast,
 * the camera, screen overlays and audio on a millisecond clock. Play loads the table once, works
 * out the scene length and the spacing of chained moves, and may first wait for the map around the
 * first placed actor. After that, LateUpdate advances the clock, passes each item whose time has
 * come to Run, moves actors and positions the camera. OnGUI draws fades, slides, letterbox bars,
 * captions and a skip button from the state Run leaves behind. Stop tears everything down,
 * restores the camera, UI and display tier, and reports the end to the server only for scenes the
 * server asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using L2.Actor.Presence;
using L2.Data.Common;
using L2.State;
using UnityEngine;
using UnityEngine.Networking;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 过场。服务器发一段编号，客户端播；播完只告诉服务器「我播完了」，
    /// 由服务器自己决定下一段。
    /// </summary>
    [DefaultExecutionOrder(29001)]
    public sealed class ScenePlayer : MonoBehaviour
    {
        /// <summary>
        /// Set by Init; OnDestroy clears it only when it still points at this component.
        /// </summary>
        public static ScenePlayer Instance;
        /// <summary>
        /// An _id of 0 marks the player as idle; Stop sets it back to 0.
        /// </summary>
        public static bool Playing { get { return Instance != null && Instance._id != 0; } }

        /// <summary>
        /// Every camera step falls back to Camera.main when this is unset.
        /// </summary>
        public Camera Cam;
        public L2.Actor.Presence.ActorDirector Dir;
        /// <summary>
        /// Root folder for the Scenes, Voice, music and Sounds lookups; null is treated as an empty
        /// path.
        /// </summary>
        public string ClientData;
        /// <summary>地图准备好了没有（那边在读、还没读完）。</summary>
        public Func<float, float, bool> MapReady;
        /// <summary>为这个点先读一张地图。</summary>
        public Action<float, float> LoadMap;
        /// <summary>
        /// Called with true when a music item sets StopMapMusic, and with false on every Stop.
        /// </summary>
        public Action<bool> MuteMapMusic;
        /// <summary>
        /// Receives the scene id; SendEnd catches and logs anything it throws.
        /// </summary>
        public Action<int> SendEndPacket;
        /// <summary>
        /// Called with true when a scene starts and with false when it stops.
        /// </summary>
        public Action<bool> HideUi;
        /// <summary>
        /// Used only for type 5 actors; the returned object is parented at the actor root with zero
        /// local offset.
        /// </summary>
        public Func<GameObject> MakeAirship;

        GameSession _s;
        /// <summary>
        /// Needed before Play so that Me() can find the local player through the session's world.
        /// </summary>
        public void Init(GameSession s) { _s = s; Instance = this; }
        /// <summary>
        /// Resolves the local player's view by its ObjectId in the director; returns null if the
        /// session, world, player or director is missing.
        /// </summary>
        ActorView Me()
        {
            ActorView a;
            return _s?.World?.Me != null && Dir != null && Dir.Views.TryGetValue(_s.World.Me.ObjectId, out a) ? a : null;
        }
        /// <summary>
        /// Ends any running scene without reporting it, because the component is going away.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; Stop(false); }

        // ---------------------------------------------------------------
        static Dictionary<string, object> _all;
        /// <summary>
        /// The table is static and filled once per process; a missing file, a parse error or a
        /// non-object root leaves an empty table that is never reloaded.
        /// </summary>
        static void LoadAll(string clientData)
        {
            if (_all != null) return;
            try
            {
                string p = Path.Combine(clientData ?? "", "Scenes", "场景.json");
                _all = File.Exists(p) ? MiniJson.Parse(File.ReadAllText(p)) as Dictionary<string, object> : null;
                Debug.Log(_all != null ? "[过场] 载入 " + _all.Count + " 段" : "[过场] 没有 " + p);
            }
            catch (Exception e) { Debug.LogWarning("[过场] 读档失败：" + e.Message); }
            // Ensures later lookups never see null, so every id then simply reports as missing.
            if (_all == null) _all = new Dictionary<string, object>();
        }

        /// <summary>
        /// Current scene id; 0 means nothing is playing.
        /// </summary>
        int _id;
        bool _fromServer;
        /// <summary>
        /// Both in milliseconds on the scene clock; the scene stops once _ms passes _endMs + 200.
        /// </summary>
        float _ms, _endMs;               // 播到现在几毫秒；这一段有多长
        /// <summary>
        /// Index of the next item to run. Items must be sorted by "t", because LateUpdate stops at
        /// the first item that is not yet due.
        /// </summary>
        int _next;
        List<object> _items;
        bool _waitMap;
        /// <summary>
        /// Real-time deadline (realtimeSinceStartup) after which the map wait gives up.
        /// </summary>
        float _waitUntil;
        /// <summary>
        /// World point whose map must finish loading; _waitZ only sets the camera height while
        /// waiting.
        /// </summary>
        float _waitX, _waitY, _waitZ;

        float Ms { get { return _ms; } }

        /// <summary>fromServer：是服务器指定的，播完要回报。</summary>
        public void Play(int id, bool fromServer)
        {
            LoadAll(ClientData);
            // A scene already running is cut off without sending its end.
            if (Playing) Stop(false);
            object o;
            // Scenes are looked up by the decimal text of the id; a missing server scene is
            // reported ended at once, so the server is not left waiting.
            if (!_all.TryGetValue(id.ToString(), out o))
            {
                Debug.LogWarning("[过场] 没有第 " + id + " 段");
                if (fromServer) SendEnd(id);
                return;
            }
            // With no items, _endMs stays 0 and the scene stops after about 200 ms of clock time.
            _items = MiniJson.A(o, "items") ?? new List<object>();
            _id = id; _fromServer = fromServer;
            // Resets per-scene overlay and camera state; _fadeAt of -1 means no fade is active.
            _next = 0; _cam = null; _wide = false; _caption = ""; _fadeAt = -1f; _slide = null; _slidePrev = null;
            _endMs = 0f;
            // Scene length is the latest of: each item's t + 300, t + camera Time + Duration, and
            // t + the three fade durations. Example: one item at t=2000 with cam Time 1000 and
            // Duration 500 gives 3500.
            foreach (var it in _items)
            {
                float t = F(it, "t");
                _endMs = Mathf.Max(_endMs, t + 300f);
                var cc = MiniJson.O(it, "cam");
                if (cc != null) _endMs = Mathf.Max(_endMs, t + F(cc, "Time") + F(cc, "Duration"));
                var ss = MiniJson.O(it, "scr");
                if (ss != null) _endMs = Mathf.Max(_endMs, t + F(ss, "FadeOutDuration") + F(ss, "BlackOutDuration") + F(ss, "FadeInDuration"));
            }
            // Must run after _endMs is known, because the last move of each actor is stretched to
            // the scene end.
            PlanMoves();
            // 先把第一个演员所在的地图读好再开演——不然摄像机飞到什么都没有的地方去。
            _waitMap = false;
            // Only the first npc entry with a usable non-(0,0) Location is checked; need stops the
            // search after it.
            bool need = false;
            foreach (var it in _items)
            {
                var npcs = MiniJson.A(it, "npc");
                if (need || npcs == null) continue;
                foreach (var n in npcs)
                {
                    var loc = MiniJson.A(n, "Location");
                    if (loc == null || loc.Count < 3) continue;
                    float x = Convert.ToSingle(loc[0]), y = Convert.ToSingle(loc[1]);
                    _waitZ = Convert.ToSingle(loc[2]);
                    if (x == 0f && y == 0f) continue;        // 待在原地
                    // If the map is not ready, a load is requested and the clock is held for up to
                    // 15 real seconds; with no MapReady delegate there is no wait.
                    if (MapReady != null && !MapReady(x, y)) { LoadMap?.Invoke(x, y); _waitMap = true; _waitUntil = Time.realtimeSinceStartup + 15f; _waitX = x; _waitY = y; }
                    need = true; break;
                }
            }
            var cam = Cam != null ? Cam : Camera.main;
            if (cam != null)
            {
                // Saved so that Stop can put the camera back exactly as it was.
                _camFromPos = cam.transform.position; _camFromRot = cam.transform.rotation; _camFromFov = cam.fieldOfView; _camSaved = true;
                _slidePos = _camFromPos; _slideRot = _camFromRot;     // 第一个镜头从现在的位置滑过去
                _curPos = _camFromPos; _curRot = _camFromRot;
            }
            // The clock starts at zero here and is reset again when a map wait ends.
            _ms = 0f;
            HideUi?.Invoke(true);
            // A value below 0 means this player has not yet overridden the tier. The current index
            // is saved and the last (highest) tier is forced; Stop restores the saved one.
            if (_tierBefore < 0) { _tierBefore = L2.World.Render.DisplayTiers.Index; L2.World.Render.DisplayTiers.Set(L2.World.Render.DisplayTiers.All.Length - 1); }
            Debug.Log("[过场] 开始第 " + id + " 段 " + S(o, "name") + "（" + _items.Count + " 项、约 " + (_endMs / 1000f).ToString("F1") + " 秒）" + (_waitMap ? "，先等地图" : ""));
        }

        // 类型 6 没写时长：同一个演员几条连着排下来，每条的长度就是到下一条为止。
        void PlanMoves()
        {
            // Durations are keyed by the npc entry object itself, so RunNpc can look up the exact
            // entry it is running.
            _moveSec.Clear();
            Dictionary<int, (object n, float t)> last = new Dictionary<int, (object, float)>();
            foreach (var it in _items)
            {
                var npcs = MiniJson.A(it, "npc");
                if (npcs == null) continue;
                float t = F(it, "t");
                foreach (var n in npcs)
                {
                    if (I(n, "NpcItemType") != 6) continue;
                    int k = I(n, "Index");
                    // Each earlier type 6 entry lasts until the next type 6 entry with the same
                    // Index. Example: Index 3 at t=1000 and t=4000 gives the first one 3 s.
                    if (last.TryGetValue(k, out var a)) _moveSec[a.n] = (t - a.t) / 1000f;
                    last[k] = (n, t);
                }
            }
            // The last entry per Index runs to the scene end, at least 0.5 s; with _endMs 6000 the
            // entry at 4000 gets 2 s.
            foreach (var a in last.Values) _moveSec[a.n] = Mathf.Max(0.5f, (_endMs - a.t) / 1000f);
        }

        public void Stop(bool sendEnd)
        {
            // Does nothing while idle, so OnDestroy and the skip button can call it freely.
            if (_id == 0) return;
            // _id is cleared first so that pending PlayOgg loads and the per-frame methods see the
            // scene as over.
            int id = _id; _id = 0;
            // Each actor's skill-effect body is unregistered under the same id it was added with,
            // before the object is destroyed.
            foreach (var kv in _actors) { SkillFx.RemoveBody(BodyId(kv.Key)); if (kv.Value.Go != null) Destroy(kv.Value.Go); }
            _actors.Clear();
            var cam = Cam != null ? Cam : Camera.main;
            // Restores position, rotation and field of view only if Play captured them.
            if (cam != null && _camSaved) { cam.transform.position = _camFromPos; cam.transform.rotation = _camFromRot; cam.fieldOfView = _camFromFov; }
            _camSaved = false;
            if (_music != null) _music.Stop();
            if (_voice != null) _voice.Stop();
            if (_sfx != null) _sfx.Stop();
            MuteMapMusic?.Invoke(false);
            HideUi?.Invoke(false);
            if (_tierBefore >= 0) { L2.World.Render.DisplayTiers.Set(_tierBefore); _tierBefore = -1; }
            // The end is reported only when asked (end of timeline or skip) and only for scenes
            // the server started.
            if (sendEnd && _fromServer) SendEnd(id);
            Debug.Log("[过场] 结束第 " + id + " 段");
        }

        /// <summary>
        /// Send failures are logged, not thrown, so Stop still completes.
        /// </summary>
        void SendEnd(int id)
        {
            try { SendEndPacket?.Invoke(id); } catch (Exception e) { Debug.LogWarning("[过场] 回报结束失败：" + e.Message); }
        }

        // ---------------------------------------------------------------
        // 演员。Index 就是客户端这边的 Key，负数，免得和场景里的真人重了。
        static int BodyId(int idx) { return -1000 - idx; }

        /// <summary>
        /// Runtime state of one scripted actor: its root object, optional model rig and any move in
        /// progress.
        /// </summary>
        class Cast
        {
            public GameObject Go;
            public L2.Actor.Model.CharacterRig Rig;
            /// <summary>
            /// Move target in Unity space; Speed is in units per second.
            /// </summary>
            public Vector3 To;
            public bool Moving;
            public float Speed;
            /// <summary>
            /// Vehicles skip the idle clip when they arrive.
            /// </summary>
            public bool Vehicle;
            public float H, R;       // 身高、半径，给跟拍的镜头用
        }
        /// <summary>
        /// Keyed by the script's Index; BodyId turns the same Index into the skill-effect body id,
        /// e.g. Index 5 becomes -1005.
        /// </summary>
        readonly Dictionary<int, Cast> _actors = new Dictionary<int, Cast>();
        readonly Dictionary<object, float> _moveSec = new Dictionary<object, float>();

        void RunNpc(object n)
        {
            int kind = I(n, "NpcItemType");
            int idx = I(n, "Index");
            var loc = MiniJson.A(n, "Location");
            // A missing or short Location places the actor at the Unity origin.
            Vector3 p = loc != null && loc.Count >= 3 ? L2.World.Coords.WorldCoords.ToUnity(Convert.ToSingle(loc[0]), Convert.ToSingle(loc[1]), Convert.ToSingle(loc[2])) : Vector3.zero;
            // A Location of x=0 and y=0 means the entry keeps the actor where it is, so moves
            // ignore it.
            bool atSpot = loc != null && loc.Count >= 3 && (Convert.ToSingle(loc[0]) != 0f || Convert.ToSingle(loc[1]) != 0f);

            _actors.TryGetValue(idx, out var c);
            switch (kind)
            {
                case 0:     // Add
                case 5:     // 飞行船
                    // Re-adding an existing Index replaces the old actor and its effect body.
                    if (c != null && c.Go != null) Destroy(c.Go);
                    SkillFx.RemoveBody(BodyId(idx));
                    c = new Cast { Go = new GameObject("过场演员" + idx), Vehicle = kind == 5 };
                    // Parented under this component, so actors go away with it; the world position
                    // is set afterwards.
                    c.Go.transform.SetParent(transform, false);
                    c.Go.transform.position = p;
                    c.Go.transform.rotation = Quaternion.Euler(0f, L2.World.Coords.WorldCoords.HeadingToYaw(I(n, "Yaw")), 0f);
                    int npcId = I(n, "NpcID");
                    if (kind == 5 && MakeAirship != null)
                    {
                        var ship = MakeAirship();
                        if (ship != null) { ship.transform.SetParent(c.Go.transform, false); ship.transform.localPosition = Vector3.zero; ship.transform.localRotation = Quaternion.identity; }
                    }
                    // Only type 0 with a positive NpcID gets a model, cloned from NpcModels and
                    // started on a looping idle clip.
                    if (kind == 0 && npcId > 0)
                    {
                        var m = L2.Actor.Presence.NpcModels.Get(npcId);
                        if (m != null) { c.Rig = L2.Actor.Model.CharacterRig.Clone(m, c.Go.transform); c.Rig.FaceParentForward(); c.Rig.gameObject.SetActive(true); PlayClip(c, "wait", true); }
                    }
                    c.H = F(n, "ColH");
                    c.R = F(n, "ColR");
                    _actors[idx] = c;
                    // Registered with the skill effects so casts can target it; it counts as a
                    // physical object only when ColH is positive.
                    SkillFx.AddBody(BodyId(idx), new SkillFx.Body { T = c.Go.transform, Rig = c.Rig, HasObj = c.H > 0f, ColR = c.R, ColH = c.H });
                    break;
                case 1:     // Remove
                    // Removing an Index that has no actor does nothing.
                    if (c != null) { if (c.Go != null) Destroy(c.Go); _actors.Remove(idx); SkillFx.RemoveBody(BodyId(idx)); }
                    break;
                case 2:     // Move
                case 6:     // Teleport：连续的几条首尾相接，整段走过去
                    // Needs an existing actor and a real destination.
                    if (c != null && atSpot)
                    {
                        c.To = p; c.Moving = true;
                        if (kind == 6)
                        {
                            // Speed makes the move last its planned duration, at least 0.5 s, or
                            // 4.5 s when unplanned. Example: 900 units over 3 s gives 300 units
                            // per second.
                            float sec; c.Speed = Vector3.Distance(c.Go.transform.position, p) / Mathf.Max(0.5f, _moveSec.TryGetValue(n, out sec) ? sec : 4.5f);
                        }
                        else
                            c.Speed = B(n, "IsRun") ? 160f : 70f;    // IsRun 为真按跑
                        // The clip follows IsRun for both move types.
                        if (c.Rig != null) PlayClip(c, B(n, "IsRun") ? "run" : "walk", true);
                    }
                    break;
                case 3:     // Skill
                {
                    // A skill for an Index with no actor is skipped.
                    if (c == null) break;
                    // 先转向 TargetIndex 的演员（没有目标就原地放）。这之后才发动作/特效。
                    if (_actors.TryGetValue(I(n, "TargetIndex"), out var tg) && tg.Go != null && tg != c)
                    {
                        Vector3 d = tg.Go.transform.position - c.Go.transform.position; d.y = 0f;
                        // Turns only when the horizontal gap is more than one unit, so
                        // LookRotation never gets a near-zero vector.
                        if (d.sqrMagnitude > 1f) c.Go.transform.rotation = Quaternion.LookRotation(d);
                    }
                    // Tries spatk01, then cast, atk01 and skill, in that order.
                    if (c.Rig != null) PlayClip(c, "spatk01", false, "cast", "atk01", "skill");
                    int target = I(n, "TargetIndex");
                    // TargetIndex 0 with no actor at Index 0 means the local player.
                    var me = target == 0 && !_actors.ContainsKey(0) ? Me() : null;
                    // Any other TargetIndex maps to its body id even when no actor holds it; the
                    // local player falls back to 0 if it cannot be found.
                    int npcTarget = target != 0 || _actors.ContainsKey(0) ? BodyId(target) : me?.Obj != null ? me.Obj.ObjectId : 0;
                    int sk2 = I(n, "SkillID");
                    // Casts only for a positive SkillID, passing HitMs through.
                    if (sk2 > 0) SkillFx.Instance?.CastScene(BodyId(idx), npcTarget, sk2, 1, I(n, "HitMs"));
                    break;
                }
                case 4:     // Action：按动作名播
                    if (c != null && c.Rig != null)
                    {
                        string nm = S(n, "AnimName");
                        // An empty name or the text "0" plays nothing.
                        if (!string.IsNullOrEmpty(nm) && nm != "0") PlayClip(c, nm, B(n, "IsLoop"));
                    }
                    break;
            }
        }

        /// <summary>
        /// Looks up the wanted clip, then each alternative in order, then run for walk and either
        /// idle clip for wait or atkwait; if none exists, nothing plays.
        /// </summary>
        static void PlayClip(Cast c, string want, bool loop, params string[] alt)
        {
            if (c.Rig == null) return;
            string clip = c.Rig.FindClip(new[] { want });
            if (clip == null) foreach (var a in alt) { clip = c.Rig.FindClip(new[] { a }); if (clip != null) break; }
            if (clip == null && want == "walk") clip = c.Rig.FindClip(new[] { "run" });
            if (clip == null && (want == "wait" || want == "atkwait")) clip = c.Rig.FindClip(new[] { "wait", "atkwait" });
            if (clip != null) c.Rig.Play(clip, loop, false, 0.15f);
        }

        // ---------------------------------------------------------------
        // 摄像机。每条镜头从上一条停下的位置平滑过去。
        Vector3 _camFromPos;
        /// <summary>
        /// Pose and field of view from before the scene, restored by Stop.
        /// </summary>
        Quaternion _camFromRot;
        float _camFromFov;
        bool _camSaved;
        /// <summary>
        /// The active shot's data; null until the first camera item, and until then UpdateCamera
        /// leaves the camera alone.
        /// </summary>
        Dictionary<string, object> _cam;
        /// <summary>
        /// The shot's scripted t rather than the clock at the moment it ran, so shot timing follows
        /// the script.
        /// </summary>
        float _camAt;
        Vector3 _slidePos;      // 上一个镜头的位置：后一个镜头从这里滑过去。
        Quaternion _slideRot;
        /// <summary>
        /// Last pose written to the camera; Run makes it the start of the next shot, and it also
        /// drives the display tiers.
        /// </summary>
        Vector3 _curPos;
        Quaternion _curRot;
        /// <summary>
        /// Set from IsWide; OnGUI draws letterbox bars while it is true.
        /// </summary>
        bool _wide;

        void LateUpdate()
        {
            if (_id == 0) return;
            if (_waitMap)
            {
                // The wait ends when the map reports ready, when there is no MapReady check, or at
                // the deadline; the clock restarts so no item has run early.
                if (MapReady == null || MapReady(_waitX, _waitY) || Time.realtimeSinceStartup > _waitUntil) { _waitMap = false; _ms = 0f; }
                else { HoldCameraNear(_waitX, _waitY); return; }     // 图还没到
            }
            // Unscaled time, capped at 250 ms per frame, so a 1 s freeze moves the script only 250
            // ms.
            _ms += Mathf.Min(Time.unscaledDeltaTime, 0.25f) * 1000f;
            float now = Ms;
            while (_next < _items.Count && F(_items[_next], "t") <= now) Run(_items[_next++], now);
            // Actor movement uses scaled deltaTime, unlike the scene clock.
            float dt = Time.deltaTime;
            foreach (var c in _actors.Values)
            {
                if (!c.Moving || c.Go == null) continue;
                Vector3 from = c.Go.transform.position, d = c.To - from;
                float step = c.Speed * dt;
                // Snaps to the target when the remaining distance fits in this frame's step, then
                // goes back to idle.
                if (d.magnitude <= step) { c.Go.transform.position = c.To; c.Moving = false; if (c.Rig != null && !c.Vehicle) PlayClip(c, "wait", true); }
                else
                {
                    c.Go.transform.position = from + d.normalized * step;
                    var flat = new Vector3(d.x, 0f, d.z);
                    // Turns toward the horizontal travel direction, easing in at a rate of 6 per
                    // second.
                    if (flat.sqrMagnitude > 1f) c.Go.transform.rotation = Quaternion.Slerp(c.Go.transform.rotation, Quaternion.LookRotation(flat), dt * 6f);
                }
            }
            // Runs after the items, so a camera item that fired this frame takes effect in the
            // same frame.
            UpdateCamera(now);
            // 显示精度跟着摄像机走
            L2.World.Render.DisplayTiers.SetEye(_curPos);
            // Timeline end counts as finishing, so the server is told.
            if (now > _endMs + 200f) Stop(true);
        }

        // 地图还没读完：摄像机挪到点名的格子上空，免得先露一片默认天空。
        void HoldCameraNear(float x, float y)
        {
            // Keeps the camera 300 units above the awaited point, and points the display tiers
            // there as well.
            var cam = Cam != null ? Cam : Camera.main;
            if (cam == null) return;
            var p = L2.World.Coords.WorldCoords.ToUnity(x, y, _waitZ) + Vector3.up * 300f;
            cam.transform.position = _curPos = p;
            L2.World.Render.DisplayTiers.SetEye(p);
        }

        void Run(object item, float now)
        {
            var npcs = MiniJson.A(item, "npc");
            // Actors are handled before the camera, so a shot aimed at an actor added by the same
            // item finds it.
            if (npcs != null) foreach (var n in npcs) RunNpc(n);

            var cam = MiniJson.O(item, "cam");
            // A new shot starts from wherever the camera is now, which may be partway through the
            // previous slide.
            if (cam != null) { _slidePos = _curPos; _slideRot = _curRot; _cam = cam; _camAt = F(item, "t"); _wide = B(cam, "IsWide"); }

            var scr = MiniJson.O(item, "scr");
            if (scr != null)
            {
                int type = I(scr, "ScreenType");
                // Only ScreenType 1 starts a fade.
                if (type == 1) { _fadeAt = now; _fOut = F(scr, "FadeOutDuration"); _fBlack = F(scr, "BlackOutDuration"); _fIn = F(scr, "FadeInDuration");
                    // FadeColor is read in reverse order: element 2 is red and element 0 is blue,
                    // each 0 to 255; fewer than three values give black.
                    var col = MiniJson.A(scr, "FadeColor"); _fadeCol = col != null && col.Count >= 3 ? new Color(Convert.ToSingle(col[2]) / 255f, Convert.ToSingle(col[1]) / 255f, Convert.ToSingle(col[0]) / 255f) : Color.black; }
                int sysmsg = I(scr, "MsgNo");
                string msg = S(scr, "MsgText");
                if (sysmsg > 0 || !string.IsNullOrEmpty(msg))
                {
                    // A MsgNo goes through SysMsg; if that yields nothing, the caption falls back
                    // to MsgText.
                    _caption = sysmsg > 0 ? SysMsg(sysmsg, null) : msg;
                    if (string.IsNullOrEmpty(_caption)) _caption = msg;
                    float show = F(scr, "BlackOutDuration");
                    // The caption lasts BlackOutDuration ms, or 4500 ms when that is not positive.
                    _captionUntil = now + (show > 0 ? show : 4500f);
                }
                // 两种幻灯（4/5）：SlideTexName 的图从 Scenes/幻灯片 里读。
                if (type == 4 || type == 5)
                {
                    string tex = S(scr, "SlideTexName");
                    if (!string.IsNullOrEmpty(tex))
                    {
                        // The outgoing slide is kept so OnGUI can keep it underneath while the new
                        // one fades in.
                        _slidePrev = _slide;
                        // SlidingTime is at least 1 ms, since OnGUI and DrawSlide divide by it.
                        _slide = new Slide { Tex = SlideTex(tex), Type = type, Dir = I(scr, "SlideDirection"), At = now, Ms = Mathf.Max(1f, F(scr, "SlidingTime")), Wnd = F(scr, "SlideWndRatio"), Move = F(scr, "SlideMoveRatio") };
                    }
                }
            }

            var music = MiniJson.O(item, "music");
            if (music != null && B(music, "UseMusic"))
            {
                string m = S(music, "MusicName");
                // The name "None" means no audio.
                if (!string.IsNullOrEmpty(m) && m != "None")
                {
                    if (B(music, "StopMapMusic")) MuteMapMusic?.Invoke(true);
                    // Voice lines load <name>-cn.ogg at full volume and music loads <name>.ogg at
                    // 0.6; each kind reuses its own source, so a new track replaces the old one.
                    if (B(music, "IsVoice")) StartCoroutine(PlayOgg(Path.Combine(ClientData ?? "", "Voice", m + "-cn.ogg"), Speaker(ref _voice, 1f)));
                    else if (B(music, "IsSound")) PlaySound(m);
                    else StartCoroutine(PlayOgg(Path.Combine(ClientData ?? "", "music", m + ".ogg"), Speaker(ref _music, 0.6f)));
                }
            }
        }

        void UpdateCamera(float now)
        {
            var cam = Cam != null ? Cam : Camera.main;
            // Without a camera or a shot there is nothing to position.
            if (cam == null || _cam == null) return;

            // TargetIndex：0 = 我，其余是场景里的演员。
            Vector3 host = _slidePos + _slideRot * Vector3.forward * 300f, heading = Vector3.forward;
            int ti = I(_cam, "TargetIndex");
            float colR = 0f; bool hasBody = false;
            // An actor at TargetIndex wins, aimed at its collision height; this means an actor at
            // Index 0 takes precedence over the local player.
            if (_actors.TryGetValue(ti, out var tc) && tc.Go != null) { host = tc.Go.transform.position + Vector3.up * tc.H; heading = tc.Go.transform.forward; colR = tc.R; hasBody = tc.Rig != null; }
            else if (ti == 0) { var me = Me(); if (me != null && me.Obj != null) { host = me.ViewPos + Vector3.up * Mathf.Max(10f, me.Obj.CollisionHeight); heading = me.transform.forward; colR = me.Obj.CollisionRadius; hasBody = true; } }
            heading.y = 0;
            if (heading.sqrMagnitude < 1e-4f) heading = Vector3.forward;
            // Only the horizontal facing is used; a vertical or zero facing falls back to world
            // forward.
            heading.Normalize();

            // Duration：过了 Time 之后，多久走完 RelYaw/RelPitch。
            // Time：从上一个镜头滑到这一个用的时间。
            float sceneTime = F(_cam, "Time");
            float dur = F(_cam, "Duration");
            float since = now - _camAt;
            // Progress of the extra RelYaw/RelPitch sweep after the slide time. Example: Time
            // 1000, Duration 2000, 2000 ms in gives f = 0.5.
            float f = dur > 0f ? Mathf.Clamp01((since - sceneTime) / dur) : 1f;
            float yaw = F(_cam, "Yaw") + F(_cam, "RelYaw") * f;
            float pitch = F(_cam, "Pitch") + F(_cam, "RelPitch") * f;
            // IsRelAngle measures yaw from the target's facing instead of from world north.
            float relYaw = B(_cam, "IsRelAngle") ? Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg : 0f;
            var rot = Quaternion.Euler(pitch, relYaw + yaw, 0f);
            // 有身体的目标：镜头至少离开碰撞半径。
            float dist = F(_cam, "dist");
            // Example: colR 20 and dist 10 gives a distance of 35.
            if (hasBody && dist < colR + 15f) dist = colR + 15f;
            // The camera sits dist units along the shot direction from the target and looks back
            // at it.
            Vector3 want = host + rot * Vector3.forward * dist;
            // 没有合法的指向就退回默认朝向
            Quaternion aimRot = (host - want).sqrMagnitude > 1f ? Quaternion.LookRotation(host - want, Vector3.up) : rot;
            aimRot *= Quaternion.Euler(0f, 0f, F(_cam, "RelRoll"));
            float fov = F(_cam, "CameraFov");
            // A FOV of 1 or less restores the saved field of view.
            if (fov > 1f) cam.fieldOfView = fov; else if (_camSaved) cam.fieldOfView = _camFromFov;

            // Slide progress over Time; IsImmTarget or a non-positive Time jumps straight to the
            // shot.
            float k = sceneTime > 0 && !B(_cam, "IsImmTarget") ? Mathf.Clamp01(since / sceneTime) : 1f;
            // Smoothstep: k 0.25 becomes 0.15625, while 0.5 stays 0.5.
            k = k * k * (3f - 2f * k);          // ease：镜头要稳，不是匀速滑
            cam.transform.position = want = Vector3.Lerp(_slidePos, want, k);
            _curPos = want;
            cam.transform.rotation = _curRot = Quaternion.Slerp(_slideRot, aimRot, k);
        }

        // ---------------------------------------------------------------
        AudioSource Speaker(ref AudioSource a, float vol)
        {
            // Created once per kind as a non-spatial source; the volume is set only at creation.
            if (a == null) { a = gameObject.AddComponent<AudioSource>(); a.playOnAwake = false; a.spatialBlend = 0f; a.volume = vol; }
            return a;
        }

        System.Collections.IEnumerator PlayOgg(string path, AudioSource to)
        {
            if (!File.Exists(path)) { Debug.Log("[过场] 没有声音档 " + path); yield break; }
            // Captures the scene id so a load finishing after Stop or after another scene starts
            // is dropped.
            int gen = _id;
            // The path is turned into a file URL with forward slashes for the web request.
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path.Replace('\\', '/'), AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[过场] 声音读不了 " + path + "：" + req.error);
                    yield break;
                }
                if (_id == 0 || _id != gen) yield break;     // 读完前这段就结了
                to.clip = DownloadHandlerAudioClip.GetContent(req);
                to.loop = false;
                to.Play();
                Debug.Log("[过场] 播放 " + Path.GetFileName(path) + "（" + (to.clip != null ? to.clip.length : 0f).ToString("F1") + " 秒，音量 " + to.volume.ToString("F2") + "）");
            }
        }

        // 音效：Sounds/过场声音/<点前的名>/<点后的名>.wav，按名字去读。
        static readonly Dictionary<string, AudioClip> _sfxClips = new Dictionary<string, AudioClip>();
        void PlaySound(string name)
        {
            // Lowercased, so clips are cached under one key regardless of case.
            string k = name.ToLowerInvariant();
            if (!_sfxClips.TryGetValue(k, out var clip))
            {
                int dot = k.IndexOf('.');
                // "a.b" loads Sounds/过场声音/a/b.wav; with no dot past the first character the name
                // loads from the folder itself.
                string path = Path.Combine(ClientData ?? "", "Sounds", "过场声音", dot > 0 ? k.Substring(0, dot) : "", (dot > 0 ? k.Substring(dot + 1) : k) + ".wav");
                try { clip = File.Exists(path) ? L2.World.Map.Wav.Load(File.ReadAllBytes(path), k) : null; }
                catch (Exception e) { Debug.LogWarning("[过场] 音效读不了 " + path + "：" + e.Message); clip = null; }
                if (clip == null) Debug.Log("[过场] 没有音效 " + path);
                // Misses are cached as null too, so a missing file is checked only once.
                _sfxClips[k] = clip;
            }
            if (clip != null) { Speaker(ref _sfx, 1f).PlayOneShot(clip); Debug.Log("[过场] 播放音效 " + k + "（" + clip.length.ToString("F1") + " 秒）"); }
        }
        /// <summary>
        /// Lazily created by Speaker, one each for music, voice and sound effects.
        /// </summary>
        AudioSource _music, _voice, _sfx;

        // ---------------------------------------------------------------
        static Texture2D _px;
        float _fadeAt = -1f;
        float _fOut, _fBlack, _fIn;
        Color _fadeCol = Color.black;
        string _caption = "";
        float _captionUntil;
        int _tierBefore = -1;       // -1 = 这段没有改过显示精度
        /// <summary>
        /// Draws layers from bottom to top: map-wait black or slide, fade, letterbox, caption, then
        /// the skip button.
        /// </summary>
        void OnGUI()
        {
            if (_id == 0) return;
            if (_px == null) { _px = new Texture2D(1, 1); _px.SetPixel(0, 0, Color.white); _px.Apply(); }
            // Asks to be drawn above other OnGUI layers.
            GUI.depth = -2000;
            float now = Ms;
            var oldc = GUI.color;

            if (_waitMap)
            {
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _px);
            }
            else if (_slide != null)
            {
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _px);
                // Type 4 fades in over SlidingTime; type 5 is drawn fully at once.
                float slidingMs = _slide.Type == 4 ? Mathf.Clamp01((now - _slide.At) / _slide.Ms) : 1f;
                // 转场：旧图垫在下面，新图渐渐显出来
                if (slidingMs < 1f && _slidePrev != null) DrawSlide(_slidePrev, now, 1f);
                DrawSlide(_slide, now, slidingMs);
            }

            if (!_waitMap && _fadeAt >= 0f)
            {
                // Alpha rises over FadeOut, holds through BlackOut, then falls over FadeIn.
                // Example: 500/1000/500 gives 0.5 at 250 ms, 1 at 1000 ms, 0.5 at 1750 ms and 0
                // from 2000 ms.
                float t = now - _fadeAt, a;
                if (t < _fOut) a = _fOut > 0 ? t / _fOut : 1f;
                else if (t < _fOut + _fBlack) a = 1f;
                else if (t < _fOut + _fBlack + _fIn) a = 1f - (t - _fOut - _fBlack) / Mathf.Max(1f, _fIn);
                else a = 0f;
                if (a > 0f) { var c = _fadeCol; c.a = Mathf.Clamp01(a); GUI.color = c; GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _px); }
            }
            // Each bar is 11% of the screen height; the caption and skip button move to avoid
            // them.
            float bar = Screen.height * 0.11f;
            if (_wide) { GUI.color = Color.black; GUI.DrawTexture(new Rect(0, 0, Screen.width, bar), _px); GUI.DrawTexture(new Rect(0, Screen.height - bar, Screen.width, bar), _px); }
            GUI.color = oldc;
            // Sizes are relative to a 1080-pixel short side, enlarged by 4/3 on mobile.
            float scale = Mathf.Min(Screen.width, Screen.height) / 1080f * (Application.isMobilePlatform ? 1.3333334f : 1f);
            if (!string.IsNullOrEmpty(_caption) && now < _captionUntil)
            {
                var st = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(30 * scale), wordWrap = true };
                Rect r = new Rect(Screen.width * 0.1f, Screen.height - bar - 90 * scale, Screen.width * 0.8f, 80 * scale);
                // A black copy offset by 2 pixels gives the text a shadow.
                st.normal.textColor = Color.black; GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), _caption, st);
                st.normal.textColor = new Color(0.95f, 0.92f, 0.82f); GUI.Label(r, _caption, st);
            }
            var skip = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(28 * scale) };
            // Skipping counts as finishing, so a server scene is reported ended.
            if (GUI.Button(new Rect(Screen.width - 180 * scale - 20, 20 + (_wide ? bar : 0), 180 * scale, 70 * scale), "跳过", skip)) Stop(true);
        }

        // ---------------------------------------------------------------
        // 幻灯：Scenes/幻灯片/<SlideTexName 最后一个点之后的名>.jpg，按 4:3 铺在屏幕中间。
        //   type 4：新图按 SlidingTime 渐显
        //   type 5：SlideWndRatio 大于 100 时，图按 SlideDirection 平移，移动量由 SlideMoveRatio 定
        static readonly Dictionary<string, Texture2D> _slideTex = new Dictionary<string, Texture2D>();
        Texture2D SlideTex(string full)
        {
            // Keeps the text after the last dot, or the whole name when there is none.
            string k = full.Substring(full.LastIndexOf('.') + 1);
            if (_slideTex.TryGetValue(k, out var t)) return t;
            string path = Path.Combine(ClientData ?? "", "Scenes", "幻灯片", k + ".jpg");
            t = null;
            if (File.Exists(path)) { t = new Texture2D(2, 2, TextureFormat.RGB24, false); t.LoadImage(File.ReadAllBytes(path)); t.wrapMode = TextureWrapMode.Clamp; }
            else Debug.Log("[过场] 没有幻灯片 " + path);
            // Missing slides are cached as null and then drawn as nothing.
            _slideTex[k] = t;
            return t;
        }

        /// <summary>
        /// One shown slide: texture, screen type, pan direction, start time on the clock, duration,
        /// window ratio and move ratio.
        /// </summary>
        class Slide { public Texture2D Tex; public int Type, Dir; public float At, Ms, Wnd, Move; }
        Slide _slide, _slidePrev;

        void DrawSlide(Slide sl, float now, float alpha)
        {
            if (sl.Tex == null || alpha <= 0f) return;
            float w = Screen.width, h = Screen.height;
            // Fits a 4:3 frame inside the screen. Example: on 1920×1080 the frame is 1440×1080
            // with x = 240.
            float ar = 1024f / 768f;
            if (w / h > ar) w = h * ar; else h = w / ar;
            Rect full = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
            // Despite its name, this is the draw rectangle inside the clipped group, not texture
            // coordinates.
            Rect uv = new Rect(0, 0, w, h);
            if (sl.Type == 5 && sl.Wnd > 100f)      // 只是「由 SlideWndRatio 控制的区域」慢慢露出来
            {
                float k = Mathf.Clamp01((now - sl.At) / sl.Ms), extend = sl.Move / 100f;
                // Directions 1 and 2 pan horizontally and the others vertically. Example: Wnd 150,
                // Move 50 and w 1440 draw the image 2160 wide, and for direction 1 it shifts left
                // from 0 to 720 over SlidingTime.
                if (sl.Dir == 1 || sl.Dir == 2) { uv.width = w * sl.Wnd / 100f; float o = (sl.Dir == 1 ? k : 1f - k) * extend * w; uv.x = -o; }
                else { uv.height = h * sl.Wnd / 100f; float o = (sl.Dir == 3 ? k : 1f - k) * extend * h; uv.y = -o; }
            }
            // The group clips drawing to the 4:3 frame, so the oversized pan image shows only
            // inside it.
            GUI.BeginGroup(full);
            var c = GUI.color; GUI.color = new Color(1, 1, 1, alpha);
            GUI.DrawTexture(uv, sl.Tex, ScaleMode.StretchToFill);
            GUI.color = c;
            GUI.EndGroup();
        }

        // ---------------------------------------------------------------
        static float F(object o, string k) { object v; return o is Dictionary<string, object> d && d.TryGetValue(k, out v) && v is double dd ? (float)dd : 0f; }
        /// <summary>
        /// Truncates toward zero.
        /// </summary>
        static int I(object o, string k) { object v; return o is Dictionary<string, object> d && d.TryGetValue(k, out v) && v is double dd ? (int)dd : 0; }
        /// <summary>
        /// True only for a boolean true value.
        /// </summary>
        static bool B(object o, string k) { object v; return o is Dictionary<string, object> d && d.TryGetValue(k, out v) && v is bool bb && bb; }
        /// <summary>
        /// Missing keys and non-string values give an empty string.
        /// </summary>
        static string S(object o, string k) { object v; return o is Dictionary<string, object> d && d.TryGetValue(k, out v) ? v as string ?? "" : ""; }
        /// <summary>
        /// Returns an empty string until the host replaces it, so captions then use MsgText.
        /// </summary>
        public Func<int, IList<string>, string> SysMsg = (id, a) => "";
    }
}
