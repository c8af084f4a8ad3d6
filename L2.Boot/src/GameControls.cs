/*
 * Turns touch, mouse and keyboard input into a stick vector, a camera-turn delta and single or
 * double taps, then uses them each frame for camera angles, move or stop requests and picking
 * targets, and finally places a follow camera. Update drives everything: ReadInput takes a
 * snapshot of the input, OnTap routes taps to Pick or to a ray walk over the terrain, SendMove and
 * StopHere issue movement, and selections queued on earlier frames are resolved here. Between
 * frames it keeps which finger owns the stick or look role, tap timing for double taps, the pinch
 * flag, resend throttling and a smoothed camera collision distance. The host supplies delegates
 * for UI hit tests, typing focus, notices and extra pick shapes, and any of them may be null.
 */
using System;
using UnityEngine;
using L2.Actor.Presence;
using L2.State;
using L2.State.Objects;
using L2.World.Coords;

namespace L2.Boot
{
    /// <summary>
    /// 操作：左半屏摇杆走路、右半屏划动/右键转视角、两指捏合缩放、点选目标、双击地面跑过去；并驱动跟随相机。
    /// </summary>
    public sealed class GameControls : MonoBehaviour
    {
        /// <summary>
        /// Update returns at once until Cam is set and Me resolves, which needs S and Dir, so these
        /// references must be wired before input has any effect.
        /// </summary>
        public Camera Cam;
        public GameSession S;
        public ActorDirector Dir;
        public L2.World.Map.WorldStreamer World;
        /// <summary>聊天输入框有焦点时为真：这时键盘不控制角色。</summary>
        public Func<bool> IsTyping;
        /// <summary>屏幕点（GUI 坐标）落在界面上时为真。</summary>
        public Func<UnityEngine.Vector2, bool> IsOverUi;
        public Func<bool> ForceAttack;
        /// <summary>
        /// Pitch is in degrees and Update keeps it within -35..75; every scroll or pinch clamps
        /// CamDist to CamMin..1200.
        /// </summary>
        public float Pitch = 18f;
        public float CamDist = 300f;
        public float CamMin = 6f;
        /// <summary>
        /// Yaw is never wrapped, and it only feeds Quaternion.Euler, which accepts any angle; both
        /// the camera and the stick direction use it.
        /// </summary>
        public float Yaw;
        /// <summary>
        /// OnTap writes its last action text here for display elsewhere.
        /// </summary>
        public string Status = "";

        /// <summary>
        /// Finds the local player's view by the session's own object id, and is null when the
        /// session, its own object, the director or a matching view is missing; this gates Update
        /// and JumpPressed.
        /// </summary>
        public ActorView Me =>
            S?.World.Me != null && Dir != null &&
            Dir.Views.TryGetValue(S.World.Me.ObjectId, out var v) ? v : null;

        /// <summary>
        /// -2 means no owner, -1 marks the mouse acting as a finger in the non-touch branch, and
        /// any other value is a touch fingerId.
        /// </summary>
        int _stickId = -2, _lookId = -2;
        /// <summary>
        /// _downPos and _downTime are recorded on every press, and Tap uses them to reject drags
        /// and long holds.
        /// </summary>
        UnityEngine.Vector2 _stickOrigin, _stickNow, _lookLast;
        float _lastTapTime = -1f;
        UnityEngine.Vector2 _lastTapPos, _downPos;
        float _downTime;
        /// <summary>
        /// Joystick throttle: a new move goes out every 0.25 s, or sooner when the direction turns
        /// more than 15 degrees; _sticking makes the release of the stick send exactly one stop.
        /// </summary>
        float _nextSend;
        UnityEngine.Vector3 _lastDir;
        bool _sticking;
        /// <summary>双击选中新目标后，等选中生效再互动。</summary>
        int _pendingInteract;
        /// <summary>
        /// Deadline after which the queued interaction is dropped if the selection never arrives.
        /// </summary>
        float _pendingUntil;
        /// <summary>提示文字交给外面显示。</summary>
        public System.Action<string> Notice;
        /// <summary>
        /// Earliest time the store-open notice may appear again, which limits it to once every 3
        /// seconds.
        /// </summary>
        float _noticeAt;
        /// <summary>主角移动时叫一声。</summary>
        public Action Moved;
        /// <summary>该对象的窗口已经开着时为真，点它就不再处理。</summary>
        public Func<int, bool> AlreadyOpen;
        bool _helloSent;
        /// <summary>
        /// Target chosen by Ctrl+tap; Update attacks it once the selection matches, or drops it
        /// after _pendingForceUntil, which is 1.5 s later.
        /// </summary>
        int _pendingForce;
        float _pendingForceUntil;
        /// <summary>对象名字在屏幕上的区域（GUI 坐标），点中也算点中对象。</summary>
        public Func<int, UnityEngine.Rect?> NameRect;
        /// <summary>主模型以外的可选部分：屏幕点、容差 → 对象 id（0 为没有）。</summary>
        public Func<UnityEngine.Vector2, float, int> PickExtra;

        /// <summary>落在 UI 上的触点（和它的后续轨迹）不算相机手势。</summary>
        readonly System.Collections.Generic.HashSet<int> _uiFingers = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Smoothed camera distance after wall collision. It starts huge so that the first frame
        /// takes the measured distance directly.
        /// </summary>
        float _camHit = 1e9f;
        /// <summary>
        /// Bit for layer 30, used for every ground and obstruction physics query here.
        /// </summary>
        const int GroundMask = 1 << 30;

        void Update()
        {
            var me = Me;
            if (me == null || Cam == null) return;
            HelloOnce();

            // Input is read first so that taps, the look delta and the stick all come from one
            // snapshot for this frame.
            ReadInput(out var stick, out var look, out var doubleTap, out var singleTap);

            // Look deltas are screen pixels: a 100 px horizontal swipe turns 25 degrees, and a 100
            // px upward drag lowers Pitch by 20 degrees. One scroll notch of +1 shrinks CamDist by
            // 10%.
            Yaw += look.x * 0.25f;
            Pitch = Mathf.Clamp(Pitch - look.y * 0.2f, -35f, 75f);
            CamDist = Mathf.Clamp(CamDist * (1f - Input.mouseScrollDelta.y * 0.10f), CamMin, 1200f);
            if (_pinch)
            {
                // 两指捏合：UI 上的手指除外，按两指间距变化缩放。
                Touch? f1 = null, f2 = null;
                for (int i = 0; i < Input.touchCount; i++)
                {
                    var t = Input.GetTouch(i);
                    if (_uiFingers.Contains(t.fingerId)) continue;
                    if (!f1.HasValue) f1 = t; else if (!f2.HasValue) f2 = t;
                }
                if (f1.HasValue && f2.HasValue)
                {
                    var a = f1.Value; var b = f2.Value;
                    var d = (a.position - b.position).magnitude;
                    // The previous spacing is rebuilt from each finger's position minus its delta.
                    // Fingers spreading from 100 to 200 px give a ratio of 0.5, and 0.5^1.6 ≈
                    // 0.33, so the camera moves about three times closer; pinching together zooms
                    // out.
                    var dprev = (a.position - a.deltaPosition - (b.position - b.deltaPosition)).magnitude;
                    // Frames where the fingers nearly coincide are skipped, because a ratio with a
                    // near-zero spacing would make the distance jump.
                    if (dprev > 1f && d > 1f)
                        CamDist = Mathf.Clamp(CamDist * Mathf.Pow(dprev / d, 1.6f), CamMin, 1200f);
                }
            }
            if (singleTap.HasValue) OnTap(singleTap.Value, false);
            if (doubleTap.HasValue) OnTap(doubleTap.Value, true);
            // A Ctrl+tap force attack completes once the selected target matches; otherwise it
            // lapses after its 1.5 s deadline.
            if (_pendingForce != 0 && S.Target.MyTargetId == _pendingForce)
            {
                L2.State.Combat.CombatRequests.Attack(S, _pendingForce, false);
                _pendingForce = 0;
            }
            else if (_pendingForce != 0 && Time.time > _pendingForceUntil) _pendingForce = 0;
            // A double-tap interaction waits for the selection the same way, with its own 1.5 s
            // deadline.
            if (_pendingInteract != 0)
            {
                if (S.Target.MyTargetId == _pendingInteract)
                {
                    Interact(_pendingInteract);
                    _pendingInteract = 0;
                }
                else if (Time.time > _pendingUntil) _pendingInteract = 0;
            }

            // Movement requests start from ViewPos, while the camera and the marker follow
            // transform.position.
            var auth = me.ViewPos;
            if (_marker != null) _marker.Tick(me.transform.position, Cam);

            // ReadInput has already zeroed sticks shorter than 0.15, so this 0.1-length threshold
            // passes any stick that survives.
            if (stick.sqrMagnitude > 0.01f)
            {
                if (_marker != null) _marker.Hide(); // 手推着走就别插话
                // Pushing up on the stick walks where the camera faces, because Yaw rotates
                // (x,0,y); the target is 250 units ahead of the view position.
                var dir = Quaternion.Euler(0, Yaw, 0) * new UnityEngine.Vector3(stick.x, 0, stick.y);
                dir.y = 0; dir.Normalize();
                if (Time.time >= _nextSend || Vector3.Angle(dir, _lastDir) > 15f)
                {
                    SendMove(auth, auth + dir * 250f);
                    _nextSend = Time.time + 0.25f; _lastDir = dir; _sticking = true;
                }
            }
            else if (_sticking)
            {
                // The first frame without a stick after moving sends a single stop at the current
                // view position, facing the last direction.
                _sticking = false;
                StopHere(auth, _lastDir);
            }

            // 相机：拉近时视点稍低，贴太近又略抬。
            var lift = CamDist > 60f ? 45f : CamDist > 14f ? Mathf.Lerp(30f, 45f, (CamDist - 14f) / 46f) : 47f;
            // Lift example: CamDist 37 gives (37-14)/46 = 0.5, so the lift is 37.5; beyond 60 it
            // stays at 45, and at 14 or closer it is 47.
            var focus = me.transform.position + Vector3.up * lift;
            // The display eye always uses a fixed lift of 45 and is not updated while a scene
            // plays.
            if (!L2.Actor.Effects.ScenePlayer.Playing)
                L2.World.Render.DisplayTiers.SetEye(me.transform.position + Vector3.up * 45f);
            var camRot = Quaternion.Euler(Pitch, Yaw, 0);
            // The desired camera position is CamDist behind the focus along the forward axis after
            // pitch and yaw are applied.
            var desired = focus - camRot * Vector3.forward * CamDist;
            WorldCoords.FromUnity(desired, out var dx, out var dy, out _);
            var dh = World != null ? World.HeightAt(dx, dy) : (float?)null;
            WorldCoords.FromUnity(me.transform.position, out var mx, out var my, out _);
            // Both heights come from streamed terrain. Below, the camera is raised to 15 above
            // terrain unless the player is more than 150 below the terrain at their own spot.
            var mh = World != null ? World.HeightAt(mx, my) : (float?)null;
            // 主角远在地表以下时不按地表抬相机。
            if (!(mh.HasValue && me.transform.position.y < mh.Value - 150f) && dh.HasValue && desired.y < dh.Value + 15f)
                desired.y = dh.Value + 15f;
            // A downward ray from focus height through the camera's column finds physics ground on
            // layer 30 and keeps the camera 15 above it; the extra 400 lets the ray reach below
            // the desired point.
            if (Physics.Raycast(new Vector3(desired.x, focus.y, desired.z), Vector3.down, out var ground,
                    focus.y - desired.y + 400f, GroundMask, QueryTriggerInteraction.Ignore)
                && desired.y < ground.point.y + 15f)
                desired.y = ground.point.y + 15f;
            // 挡在中间的东西把相机推近；拉远时慢慢退回去。
            var off = desired - focus;
            var dist = off.magnitude;
            // A sphere of radius 6 is cast from the focus toward the camera; on a hit the camera
            // stops 4 short of the obstacle, but never closer than 6.
            if (dist > 1f && Physics.SphereCast(focus, 6f, off / dist, out var wall, dist, GroundMask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(6f, wall.distance - 4f);
            // Pulling in is immediate, while backing out moves at 400 units per second, so the
            // camera eases back after an obstacle passes.
            _camHit = dist < _camHit ? dist : Mathf.MoveTowards(_camHit, dist, 400f * Time.deltaTime);
            // Taking the minimum with off.magnitude keeps the smoothed distance from going past
            // the desired spot.
            if (dist > 1f)
                desired = focus + off.normalized * Mathf.Min(_camHit, off.magnitude);
            Cam.transform.position = desired;
            Cam.transform.LookAt(focus);
        }

        // ─── 跳 ───
        /// <summary>按着 Ctrl（强制攻击）；手机上和打字时不算。</summary>
        public bool CtrlHeld =>
            !Application.isMobilePlatform && (IsTyping is not { } t || !t())
            && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));

        /// <summary>按跳：在地上起跳，空中能翻时起二段跳。</summary>
        public void JumpPressed()
        {
            var me = Me;
            if (me == null || S == null) return;
            if (S.World.Me is { StoreOpen: true }) return; // 摆摊站位没有跳
            if (!me.InAir) { me.Jump(1); SendBypass("_friendjump 1"); }
            else if (me.CanFlip) { me.Jump(2); SendBypass("_friendjump 2"); }
        }

        /// <summary>
        /// Wraps a text command in a packet, opcode 35 followed by the string; nothing is sent
        /// without a session or a connection.
        /// </summary>
        void SendBypass(string cmd) =>
            S?.Net?.Send(new L2.Net.Wire.PacketWriter().C(35).S(cmd).ToArray());

        /// <summary>上线后发一次招呼。</summary>
        void HelloOnce()
        {
            // The flag is set before sending, so there is one greeting per component lifetime.
            if (_helloSent || S?.World.Me == null) return;
            _helloSent = true;
            SendBypass("_friendhello");
        }

        // ─── 协议 ───
        /// <summary>站住：发当前坐标 + 朝向，本地也立刻停下。</summary>
        void StopHere(UnityEngine.Vector3 at, UnityEngine.Vector3 facing)
        {
            var me = S?.World.Me;
            if (me == null) return;
            WorldCoords.FromUnity(at, out var x, out var y, out var z);
            // A point 10 units along the facing direction gives the heading in world coordinates.
            WorldCoords.FromUnity(at + facing * 10f, out var fx, out var fy, out _);
            // Atan2 yields -π..π; the factor scales this to about ±32768, and & 0xFFFF wraps it
            // into 0..65535. For example, facing +y gives π/2, which becomes 16384.
            var h = (int)(Mathf.Atan2(fy - y, fx - x) * 10430.378f) & 0xFFFF;
            // With a zero facing both projected points are equal, so the previous heading is kept
            // instead.
            if (fx == x && fy == y) h = me.Heading;
            S.Net.Send(new L2.Net.Wire.PacketWriter().C(0x47).D(x).D(y).D(z).D(h).ToArray());
            // Local state is overwritten to match the stop packet at once, and MoveSeq is bumped
            // so the stop counts as a new movement.
            me.X = me.DestX = x;
            me.Y = me.DestY = y;
            me.Z = me.DestZ = z;
            me.Heading = h;
            me.Moving = false;
            me.MoveSeq++;
            me.LastMoveKind = "StopMove";
            Moved?.Invoke();
        }

        void SendMove(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            // 摆摊时不能移动，提一声就返回。
            if (S?.World.Me is { StoreOpen: true })
            {
                if (Time.time >= _noticeAt)
                {
                    Notice?.Invoke("（摆摊中不能移动，要先收摊）");
                    _noticeAt = Time.time + 3f;
                }
                return;
            }
            WorldCoords.FromUnity(from, out var x, out var y, out var z);
            WorldCoords.FromUnity(to, out var tx, out var ty, out _);
            // 目标高度：先用已载入的地形数据，没有就用地表高度，再没有就沿用当前高度。
            var loaded = L2.World.Map.GeoData.HeightIfLoaded(tx, ty, z);
            var streamed = World != null ? World.HeightAt(tx, ty) : (float?)null;
            // Example: with no loaded geodata and a streamed height of 103.6, tz is 104; with
            // neither, the target keeps the start height z.
            var tz = loaded ?? (streamed.HasValue ? Mathf.RoundToInt(streamed.Value) : z);
            L2.State.Movement.MoveRequests.MoveFrom(S, x, y, z, tx, ty, tz);
            Moved?.Invoke();
        }

        // ─── 点击 → 选目标 / 走过去 ───
        void OnTap(UnityEngine.Vector2 screen, bool dbl)
        {
            // A tap on an object whose window is already open is ignored entirely.
            var hit = Pick(screen);
            if (hit != 0 && AlreadyOpen != null && AlreadyOpen(hit)) return;
            if (hit != 0)
            {
                // 强制攻击（Ctrl+点，或快捷栏「强制」开着时点，同 PC 客户端）：没选中就先选、下一帧再打；选中了就直接打
                if ((CtrlHeld || ForceAttack?.Invoke() == true) && S.World.Me != null && hit != S.World.Me.ObjectId)
                {
                    // If the object is already targeted, the attack goes out at once; otherwise it
                    // is selected and Update attacks once the selection is confirmed.
                    if (S.Target.MyTargetId == hit) { L2.State.Combat.CombatRequests.Attack(S, hit, false); Status = "强制攻击"; return; }
                    L2.State.Target.TargetRequests.Select(S, hit, false); _pendingForce = hit; _pendingForceUntil = Time.time + 1.5f;
                    Status = "选目标（强制攻击）"; return;
                }
                // Tapping the current target again interacts. A first single tap only selects,
                // while a double tap queues the interaction for when the selection lands.
                if (S.Target.MyTargetId == hit) { Interact(hit); Status = "互动"; return; }
                L2.State.Target.TargetRequests.Select(S, hit, false); Status = "选目标";
                if (dbl) { _pendingInteract = hit; _pendingUntil = Time.time + 1.5f; }
                return;
            }
            // Taps on empty ground still fire Moved, but only a double tap walks.
            Moved?.Invoke();
            if (!dbl) return;
            var ray = Cam.ScreenPointToRay(screen);
            // 沿射线每步前进，找到第一个落到地面以下的点，再二分收紧。
            float tStep = -1f, hitT = 0f;            // tStep>0 探测命中的分段参数
            // 300 steps of 40 cover 12000 units along the ray, and 12 halvings narrow the 40-unit
            // bracket to about 0.01.
            const float dt = 40f;
            for (int i = 0; i < 300 && tStep < 0f; i++)
            {
                hitT += dt;
                var p = ray.GetPoint(hitT);
                // Ground returns -100000 where there is no data, so unloaded terrain never counts
                // as a hit.
                if (p.y > Ground(p)) continue;          // 没命中就下一步继续
                float lo = hitT - dt, hi = hitT;
                for (int k = 0; k < 12; k++)
                {
                    var mid = (lo + hi) / 2f;
                    var q = ray.GetPoint(mid);
                    if (q.y <= Ground(q)) hi = mid; else lo = mid;
                }
                tStep = hi;
            }
            var st = tStep;
            // A physics ray over layer 30 is limited to the terrain hit distance, or 20000 if
            // there was none, and takes over when something is nearer, such as a roof in front of
            // the terrain.
            if (Physics.Raycast(ray, out var rh, tStep > 0 ? tStep : 20000f, GroundMask, QueryTriggerInteraction.Ignore))
                st = rh.distance;
            // st stays at -1 when neither the terrain walk nor the physics ray found ground.
            if (st > 0)
            {
                var dest3 = ray.GetPoint(st);
                var meView = Me;
                if (meView != null) SendMove(meView.ViewPos, dest3);
                // 标记贴着命中面；不是朝上的地面就竖着放
                if (_marker == null) _marker = MoveMarker.Create();
                // The physics normal is used only when that ray decided st and the surface is
                // within 60 degrees of up (normal.y > 0.5).
                _marker.Show(dest3,
                    rh.collider != null && Mathf.Approximately(st, rh.distance) && rh.normal.y > 0.5f
                        ? rh.normal : Vector3.up);
                WorldCoords.FromUnity(dest3, out var tx, out var ty, out _);
                Status = $"跑过去：x {tx}、y {ty}";
            }
            else Status = "那里没有地面";
        }
        /// <summary>
        /// Interaction is sent as another selection request for the id that is already targeted.
        /// </summary>
        void Interact(int id)
        {
            L2.State.Target.TargetRequests.Select(S, id, false);
        }
        /// <summary>某点下方的地面高度；没有数据时返回很低的值。</summary>
        float Ground(UnityEngine.Vector3 p)
        {
            WorldCoords.FromUnity(p, out var wx, out var wy, out _);
            var h = World != null ? World.HeightAt(wx, wy) : (float?)null;
            return h ?? -100000f;
        }

        // ─── 点击判定：把对象的身形投到屏幕上求交 ───
        int Pick(UnityEngine.Vector2 screen)
        {
            var best = 0;                 // 最近的在视锥里的那个（值为 objId）
            var keep = 0;                 // 命中过自己
            var bestZ = float.MaxValue;
            // pad is 12 px on screens whose short side is up to 1080 and grows in proportion, so a
            // short side of 2160 gives 24.
            var pad = 12f * Mathf.Max(1f, Mathf.Min(Screen.width, Screen.height) / 1080f);
            var me = S.World.Me?.ObjectId ?? 0;
            // m flips y into GUI coordinates for NameRect, while screen stays bottom-left like the
            // projected points.
            var m = new UnityEngine.Vector2(screen.x, Screen.height - screen.y);
            foreach (var (objId, v) in Dir.Views)
            {
                if (v.Obj is not { } obj) continue;                 // 只选真实体
                var at = v.transform.position;
                var h = Mathf.Max(10f, obj.CollisionHeight * 2);    // CollisionHeight 是半高
                var rr = Mathf.Max(5f, obj.CollisionRadius);
                // a is the feet and c the top of the body. a.z is camera depth, so objects behind
                // the camera or beyond 3000 are skipped.
                var a = Cam.WorldToScreenPoint(at);
                var c = Cam.WorldToScreenPoint(at + UnityEngine.Vector3.up * h);
                if (a.z <= 0 || a.z > 3000) continue;
                // The half-width is the object's radius projected at mid height, and never less
                // than pad.
                var step = Cam.WorldToScreenPoint(at + UnityEngine.Vector3.up * h * 0.5f + Cam.transform.right * rr);
                var mid = Cam.WorldToScreenPoint(at + UnityEngine.Vector3.up * h * 0.5f);
                var half = Mathf.Max(Mathf.Abs(step.x - mid.x), pad);
                float bottom = Mathf.Min(a.y, c.y) - pad * 0.5f;
                float top = Mathf.Max(a.y, c.y) + pad * 0.5f;
                // The hit box spans mid.x ± half horizontally and runs from the feet to the top,
                // with half a pad added below and above.
                var hit = screen.x >= mid.x - half && screen.x <= mid.x + half
                       && screen.y >= bottom && screen.y <= top;
                if (!hit && NameRect != null)
                {
                    var nr = NameRect(objId);
                    if (nr != null && nr.Value.Contains(m)) hit = true;
                }
                if (!hit) continue;
                // The player's own object is remembered but never preferred; it is returned only
                // when nothing else matched.
                if (objId == me) { keep = me; continue; }
                // Among overlapping boxes, the object nearest the camera by depth wins.
                if (a.z < bestZ) { bestZ = a.z; best = objId; }
            }
            // PickExtra is asked only when no other object's box or name matched, and its result
            // overrides the self fallback.
            if (best == 0 && PickExtra != null)
            {
                // 主模型以外的部分也要能选到。
                var extra = PickExtra(screen, pad);
                if (extra != 0) return extra;
            }
            return best != 0 ? best : keep;
        }

        // ─── 输入 ───
        bool OverUi(UnityEngine.Vector2 bottomLeft) =>
            IsOverUi != null && IsOverUi(new UnityEngine.Vector2(bottomLeft.x, Screen.height - bottomLeft.y));

        void ReadInput(out UnityEngine.Vector2 stick, out UnityEngine.Vector2 look,
            out UnityEngine.Vector2? doubleTap, out UnityEngine.Vector2? singleTap)
        {
            stick = UnityEngine.Vector2.zero; look = UnityEngine.Vector2.zero;
            doubleTap = null; singleTap = null;
            var mid = Screen.width * 0.5f;
            // R is the stick radius in pixels: at least 60, or 12% of screen height, scaled by
            // L2Gui.Mobile. Dragging by R saturates the stick at length 1.
            var R = Mathf.Max(60f, Screen.height * 0.12f) * L2.UI.Common.L2Gui.Mobile;

            if (Input.touchCount > 0) // ── 手机 ──
            {
                // 两指捏合：数不在 UI 上的活手指；第二指紧跟着落下、或没在推摇杆时进入捏合。
                var free = 0;
                for (int i = 0; i < Input.touchCount; i++)
                {
                    var t = Input.GetTouch(i);
                    if (_uiFingers.Contains(t.fingerId)) continue;
                    // A finger just landing on UI is not counted, even though the second loop only
                    // adds it to _uiFingers afterwards.
                    if (t.phase == TouchPhase.Began && OverUi(t.position)) continue;
                    if (t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled) free++;
                }
                // _firstDownT marks when the first free finger landed after none were down.
                if (free >= 1 && _freePrev == 0) _firstDownT = Time.time;
                // Pinch starts on the step to two free fingers if the second came within 0.35 s of
                // the first, or if the stick is idle; a thumb already steering plus a later finger
                // does not zoom. Starting a pinch drops both roles and the pending tap.
                if (free >= 2 && _freePrev < 2 && !_pinch
                    && (Time.time - _firstDownT < 0.35f || _stickId == -2))
                {
                    _pinch = true;
                    _stickId = -2; _lookId = -2;
                    _lastTapTime = -1f;
                }
                _freePrev = free;

                for (int i = 0; i < Input.touchCount; i++)
                {
                    var t = Input.GetTouch(i);
                    // UI fingers are tracked for their whole life and removed only on end or
                    // cancel.
                    if (t.phase == TouchPhase.Began && OverUi(t.position)) _uiFingers.Add(t.fingerId);
                    else if (_uiFingers.Contains(t.fingerId))
                    {
                        if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) _uiFingers.Remove(t.fingerId);
                    }
                    else if (!_pinch)   // 两指阶段以后的手指只给缩放看，不算点击也不算转视角
                    {
                        if (t.phase == TouchPhase.Began)
                        {
                            // A new finger on the left half takes the stick and one on the right
                            // half takes look, each only when free; every new finger still resets
                            // the press point used by Tap.
                            if (t.position.x < mid && _stickId == -2) { _stickId = t.fingerId; _stickNow = _stickOrigin = t.position; }
                            else if (t.position.x >= mid && _lookId == -2) { _lookId = t.fingerId; _lookLast = t.position; }
                            _downPos = t.position; _downTime = Time.time;
                        }
                        if (t.fingerId == _stickId) _stickNow = t.position;
                        if (t.fingerId == _lookId)
                        {
                            if (t.phase == TouchPhase.Moved) { look += t.position - _lookLast; _lookLast = t.position; }
                        }
                        if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                        {
                            if (t.fingerId == _stickId) _stickId = -2;
                            if (t.fingerId == _lookId) _lookId = -2;
                            // When the platform reports a tapCount of 2 within 60 px of the press,
                            // that counts as a double tap and clears the software tap clock; other
                            // releases go through Tap.
                            if (t.tapCount >= 2 && (t.position - _downPos).magnitude <= 60f) { doubleTap = t.position; _lastTapTime = -1; } // 系统自带双击
                            else Tap(t.position, ref doubleTap, ref singleTap);             // 自己判定（拖动不算点）
                        }
                    }
                }
                // Example: with R = 120, a finger 60 px right of the origin gives a stick of (0.5,
                // 0).
                if (_stickId != -2) stick = UnityEngine.Vector2.ClampMagnitude((_stickNow - _stickOrigin) / R, 1f);
            }
            else // ── 编辑器 / 电脑 ──
            {
                // With no touches the pinch state resets, so a pinch ends only after all fingers
                // lift.
                _pinch = false; _freePrev = 0;
                UnityEngine.Vector2 px = Input.mousePosition;
                var desktop = !Application.isMobilePlatform;
                if (desktop)
                {
                    // 右键：划动转视角
                    if (Input.GetMouseButtonDown(1) && !OverUi(px)) { _rmb = true; _lookLast = px; }
                    if (_rmb && Input.GetMouseButton(1)) { look += px - _lookLast; _lookLast = px; }
                    if (!Input.GetMouseButton(1)) _rmb = false;
                }
                if (Input.GetMouseButtonDown(0))
                {
                    _downPos = px; _downTime = Time.time;
                    // On mobile without touches, the mouse emulates a single finger with id -1 and
                    // splits the screen in halves like touch.
                    if (!desktop && !OverUi(px))
                    {
                        // 左半屏按下当摇杆，右半屏按下当转视角
                        if (px.x < mid) { _stickId = -1; _stickNow = _stickOrigin = px; }
                        else { _lookId = -1; _lookLast = px; }
                    }
                }
                if (Input.GetMouseButton(0))
                {
                    if (_stickId == -1) _stickNow = px;
                    if (_lookId == -1) { look += px - _lookLast; _lookLast = px; }
                }
                if (Input.GetMouseButtonUp(0))
                {
                    _stickId = -2; _lookId = -2;
                    // Any release clears both mouse roles, and a release over UI produces no tap.
                    if (!OverUi(px)) Tap(px, ref doubleTap, ref singleTap);
                }
                if (_guiDouble != null)   // OnGUI 收到的系统双击
                {
                    // A system double-click caught in OnGUI replaces this frame's single tap,
                    // unless a double was already detected or the point lies over UI.
                    if (doubleTap == null && !OverUi(_guiDouble.Value))
                    { doubleTap = _guiDouble; singleTap = null; _lastTapTime = -1; _downTime = float.NegativeInfinity; }
                    _guiDouble = null;
                }
                if (_stickId == -1) stick = UnityEngine.Vector2.ClampMagnitude((_stickNow - _stickOrigin) / R, 1f);
                // WASD/方向键：焦点不在输入框才认。
                var k = (IsTyping != null && IsTyping()) ? UnityEngine.Vector2.zero
                    : new UnityEngine.Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
                if (desktop)
                {
                    // 跳：空格，打字时不算
                    if (IsTyping is not { } t || !t())
                        if (Input.GetKeyDown(KeyCode.Space)) JumpPressed();
                }
                if (desktop)
                {
                    // A and D turn like a look drag: 480 × 0.25 gives 120 degrees per second. W
                    // and S set a straight forward or back stick of length 1, so there is no
                    // sideways stepping on desktop.
                    look.x += k.x * TurnSpeed * Time.unscaledDeltaTime;    // A/D 转身
                    if (Mathf.Abs(k.y) > 0.01f) stick = new UnityEngine.Vector2(0, Mathf.Sign(k.y));
                }
                else if (k.sqrMagnitude > 0.01f)
                    stick = k.normalized;
            }
            // Dead zone: a stick shorter than 0.15 from any source becomes zero.
            if (stick.magnitude < 0.15f) stick = UnityEngine.Vector2.zero;   // 死区
        }
        const float TurnSpeed = 480f;

        bool _rmb;

        MoveMarker _marker;
        bool _pinch;

        int _freePrev;
        float _firstDownT;

        void Tap(UnityEngine.Vector2 pos, ref UnityEngine.Vector2? doubleTap, ref UnityEngine.Vector2? singleTap)
        {
            // 门槛都多放一帧的时间，免得帧长把点击吃掉。
            var tol = Time.deltaTime;
            var dp = (pos - _downPos).magnitude;
            // Example at 60 fps: tol is about 0.017, so a press held 0.31 s still counts but one
            // held 0.32 s does not; moving more than 25 px never counts.
            if (dp > 25f || Time.time - _downTime > 0.3f + tol) return;            // 拖动或按太久不算点击
            // A second tap within 0.35 s and 60 px of the first becomes a double tap, and the
            // clock resets so a third tap starts a new pair.
            if (_lastTapTime > 0 && Time.time - _lastTapTime < 0.35f + tol && (pos - _lastTapPos).magnitude < 60f)
            { doubleTap = pos; _lastTapTime = -1; }
            else
            {
                // The first tap is reported as a single tap at once, so a double tap gives a
                // single tap on an earlier frame and then the double.
                _lastTapTime = Time.time; _lastTapPos = pos;
                singleTap = pos;
            }
        }

        // ─── OnGUI：兜底接系统的鼠标双击 ───
        void OnGUI()
        {
            var ev = Event.current;
            // Event.current measures mousePosition from the top-left, so y is flipped to match
            // Input.mousePosition before ReadInput reads it on a later Update.
            if (ev != null && ev.type == EventType.MouseDown && ev.button == 0 && ev.clickCount >= 2)
                _guiDouble = new UnityEngine.Vector2(ev.mousePosition.x, Screen.height - ev.mousePosition.y);
        }
        /// <summary>
        /// OnGUI sets this, and ReadInput clears it once read in the non-touch branch.
        /// </summary>
        UnityEngine.Vector2? _guiDouble;
    }
}
