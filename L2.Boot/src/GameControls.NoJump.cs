/*
 * Turns mouse, touch and keyboard input into camera orbit and zoom, movement requests and target
 * selection for the local player's actor. Each frame, Update calls ReadInput to sort fingers and
 * the mouse into a stick, a look drag, a pinch, and single or double taps. It then turns the
 * camera, sends taps to OnTap, sends throttled moves through SendMove, and places the camera clear
 * of terrain and walls. OnTap uses Pick to find an actor under the tap, or marches the view ray to
 * the ground to get a run-to point. Finger ids, the pinch flag and tap timing persist across
 * frames, and OnGUI hands ReadInput double-clicks that Input did not see.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.Actor.Presence;
using L2.World.Coords;
using L2.World.Render;
using L2.State;
using L2.State.Movement;
using L2.State.Target;
using L2.World.Map;

namespace L2.Boot
{
    public sealed class GameControls : MonoBehaviour
    {
        public Camera Cam;
        public GameSession S;
        public ActorDirector Dir;
        public WorldStreamer World;
        public Func<bool> IsTyping;
        public Func<Vector2, bool> IsOverUi;
        public Func<bool> ForceAttack;
        /// <summary>
        /// Yaw and Pitch are degrees. Update clamps Pitch to [-35, 75] and CamDist to [CamMin,
        /// 1200].
        /// </summary>
        public float Yaw, Pitch = 18f, CamDist = 300f, CamMin = 6f;
        public string Status = "";

        /// <summary>提示文字 (例如摆摊中不能移动).</summary>
        public Action<string> Notice;
        /// <summary>玩家主动移动或点空地时触发.</summary>
        public Action Moved;

        /// <summary>
        /// Bitmask for physics layer 30 only. It is used by both the camera ground raycast and the
        /// occlusion sphere cast.
        /// </summary>
        private const int GroundMask = 1 << 30;

        private Vector2 _stickOrigin, _stickNow, _lookLast, _lastTapPos, _downPos;
        private float _downTime, _nextSend, _lastTapTime = -1f;
        private float _noticeAt;
        /// <summary>
        /// Starts huge so the first frame's occlusion distance is smaller and is taken at once.
        /// </summary>
        private float _camHit = 1e9f;
        private Vector3 _lastDir;
        private bool _sticking;
        private int _stickId = -2, _lookId = -2; // -2 未追踪 / -1 鼠标 / >=0 触屏手指
        /// <summary>
        /// Fingers whose touch began over UI. They are ignored for stick, look and pinch until that
        /// finger ends or is cancelled.
        /// </summary>
        private readonly HashSet<int> _uiFingers = new HashSet<int>();
        /// <summary>
        /// Resolves the view registered under the session's own object id. It is null when the
        /// session, own object, director or view is missing.
        /// </summary>
        public ActorView Me => S?.World.Me != null && Dir != null && Dir.Views.TryGetValue(S.World.Me.ObjectId, out var v) ? v : null;

        private void Update()
        {
            var me = Me;
            if (me == null || Cam == null) return;
            ReadInput(out var stick, out var look, out var doubleTap, out var singleTap);

            // Look deltas are in pixels. A 100 px horizontal drag adds 25° of yaw, and a 100 px
            // upward drag lowers pitch by 20°.
            Yaw += look.x * 0.25f;
            Pitch = Mathf.Clamp(Pitch - look.y * 0.2f, -35, 75);
            // 滚轮手动缩放
            CamDist = Mathf.Clamp(CamDist * (1 - Input.mouseScrollDelta.y * 0.1f), CamMin, 1200);

            // 触屏捏合: 两指上帧/本帧距离之比的 1.6 次方作为缩放因子, 受同一个 [CamMin,1200] 限
            if (_pinch)
            {
                Touch? a = null, b = null;
                for (int i = 0; i < Input.touchCount; i++)
                {
                    var t = Input.GetTouch(i);
                    if (_uiFingers.Contains(t.fingerId)) continue; // 按在 UI 上的指头不进捏合
                    if (a == null) a = t; else if (b == null) b = t;
                }
                if (a != null && b != null)
                {
                    var now = (a.Value.position - b.Value.position).magnitude;
                    // The previous frame's finger distance is rebuilt by subtracting each finger's
                    // deltaPosition. Only the first two non-UI touches are used.
                    var prev = (a.Value.position - a.Value.deltaPosition
                              - (b.Value.position - b.Value.deltaPosition)).magnitude;
                    // Both distances must exceed 1 px so the ratio stays finite. For example, prev
                    // 200 and now 100 gives 2^1.6 ≈ 3.03, so the camera moves about three times
                    // farther out.
                    if (prev > 1 && now > 1)
                        CamDist = Mathf.Clamp(CamDist * Mathf.Pow(prev / now, 1.6f), CamMin, 1200);
                }
            }

            if (singleTap != null) OnTap(singleTap.Value, false);
            if (doubleTap != null) OnTap(doubleTap.Value, true);
            // A double-tap on a not-yet-selected object queues an interaction. It fires once the
            // session reports that object as the target, or is dropped after 1.5 s.
            if (_pendingInteract != 0)
            {
                if (S.Target.MyTargetId == _pendingInteract)
                {
                    Interact(_pendingInteract);
                    _pendingInteract = 0;
                }
                else if (Time.time > _pendingUntil) _pendingInteract = 0;
            }

            Vector3 feet = me.ViewPos;
            if (stick.sqrMagnitude > 0.01f)
            {
                // 摇杆只负责移动
                var wish = Quaternion.Euler(0, Yaw, 0) * new Vector3(stick.x, 0, stick.y);
                wish.y = 0; wish.Normalize();
                // A move is resent at most every 0.25 s, unless the direction turns by more than
                // 15°.
                if (Time.time >= _nextSend || Vector3.Angle(wish, _lastDir) > 15f)
                {
                    // The destination is always 250 units ahead. The repeated sends keep pushing
                    // it forward while the stick is held.
                    SendMove(feet, feet + wish * 250f);
                    _nextSend = Time.time + 0.25f; _lastDir = wish; _sticking = true;
                }
            }
            else if (_sticking)
            {
                // On release, one short move 2 units along the last direction is sent so the actor
                // stops near where it stands.
                _sticking = false;
                SendMove(feet, feet + _lastDir * 2f);
            }

            // Eye height depends on zoom: 45 beyond 60 units, 47 at 14 or closer, and a lerp from
            // 30 to 45 in between. For example, CamDist 37 gives t = 0.5 and an eye height of
            // 37.5.
            float eye = CamDist > 60 ? 45f : CamDist > 14 ? Mathf.Lerp(30f, 45f, (CamDist - 14) / 46f) : 47f;
            var target = me.transform.position + Vector3.up * eye;
            // The display eye stays at a fixed 45 above the actor unless a scene is playing.
            if (!Actor.Effects.ScenePlayer.Playing)
                DisplayTiers.SetEye(me.transform.position + Vector3.up * 45f);
            var rot = Quaternion.Euler(Pitch, Yaw, 0);
            var pos = target - rot * Vector3.forward * CamDist;
            // 相机落点保持离地形 15 以上
            int cx, cy2;
            WorldCoords.FromUnity(pos, out cx, out cy2, out _);
            var gf = World != null ? World.HeightAt(cx, cy2) : (float?)null;
            var me0 = me.transform.position;
            WorldCoords.FromUnity(me0, out var px, out var py, out _);
            var mf = World != null ? World.HeightAt(px, py) : (float?)null;
            // 角色远在地形之下 (室内/地下) 时不把相机抬到地形上
            if (!(mf.HasValue && me0.y < mf.Value - 150f) && gf.HasValue && pos.y < gf.Value + 15f)
                pos.y = gf.Value + 15f;
            // The downward ray starts at the look-point height above the camera's x/z and reaches
            // 400 below the camera, so ground just under it is found.
            if (Physics.Raycast(new Vector3(pos.x, target.y, pos.z), Vector3.down,
                    out var ground, target.y - pos.y + 400, GroundMask, QueryTriggerInteraction.Ignore)
                && pos.y < ground.point.y + 15)
                pos.y = ground.point.y + 15; // 真地面保底
            // 相机-角色视线遮挡: 从看点朝相机做球形投射, 命中就把相机拉到墙前; 拉近立即生效, 退远平滑恢复
            var ray = pos - target;
            var dist = ray.magnitude;
            // A radius-6 sphere is cast from the look point toward the camera. On a hit, the
            // camera sits 4 units before the hit, but never closer than 6.
            if (dist > 1 && Physics.SphereCast(target, 6, ray / dist,
                    out var camHit, dist, GroundMask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(6f, camHit.distance - 4f);
            // Moving closer applies instantly, while moving back out eases at 400 units per
            // second.
            _camHit = dist < _camHit ? dist : Mathf.MoveTowards(_camHit, dist, 400f * Time.deltaTime);
            if (dist > 1)
                pos = target + ray.normalized * Mathf.Min(_camHit, ray.magnitude);
            Cam.transform.position = pos;
            Cam.transform.LookAt(target);
        }

        private void SendMove(Vector3 from, Vector3 to)
        {
            // While the own store is open, no move is sent. The notice repeats at most once every
            // 3 s.
            if (S?.World.Me != null && S.World.Me.StoreOpen) // 摆摊中不能移动
            {
                if (Time.time >= _noticeAt)
                {
                    Notice?.Invoke("（摆摊中不能移动，要先收摊）");
                    _noticeAt = Time.time + 3f;
                }
                return;
            }
            // Target height comes from loaded geodata if present, otherwise from rounded streamer
            // terrain. If neither exists, the origin z is used.
            WorldCoords.FromUnity(from, out var ox, out var oy, out var oz);
            WorldCoords.FromUnity(to, out var tx, out var ty_, out var tz);
            // 目标 Z 要带上地形高度 — 先查已加载的地形数据, 再退统一的地形
            var gth = GeoData.HeightIfLoaded(tx, ty_, oz) ?? (World != null ? World.HeightAt(tx, ty_) is {} gf ? Mathf.RoundToInt(gf) : (int?)null : (int?)null);
            MoveRequests.MoveFrom(S, ox, oy, oz, tx, ty_, gth ?? oz);
            // Raised after every move that is actually sent, whether from the stick or from a tap.
            Moved?.Invoke();
        }

        /// <summary>
        /// Object id waiting for target confirmation before interacting; 0 means none.
        /// </summary>
        private int _pendingInteract;
        private float _pendingUntil;

        /// <summary>对象头顶名字区域 (GUI 坐标): 点中它也算选中该对象.</summary>
        public Func<int, Rect?> NameRect;

        /// <summary>非 Unity 内容的点选, 没点中任何角色时才询问: 返回非 0 则视为选中该对象.</summary>
        public Func<Vector2, float, int> PickExtra;
        /// <summary>对该对象已有界面打开时返回 true, 这次点击不再处理.</summary>
        public Func<int, bool> AlreadyOpen;

        /// <summary>点中对象 → 选中/互动; 双击空地 → 跑过去 (和摇杆同一个 SendMove).</summary>
        private void OnTap(Vector2 screen, bool dbl)
        {
            int id = Pick(screen);
            // When the callback reports a window already open for this object, the tap is consumed
            // without selecting.
            if (id != 0 && AlreadyOpen != null && AlreadyOpen(id)) return;
            if (id != 0)
            {
                // 第一下总是先选中; 已经是当前目标 = 再点一下互动
                if (S.Target.MyTargetId == id) { Interact(id); Status = "互动"; }
                else
                {
                    TargetRequests.Select(S, id, false);
                    Status = "选目标";
                    // The first tap on a new object only selects it. A double-tap also queues
                    // interaction for when the selection is confirmed.
                    if (dbl) { _pendingInteract = id; _pendingUntil = Time.time + 1.5f; }
                }
                return;
            }
            // 点空地先停下当前自动行为
            Moved?.Invoke();
            if (!dbl) return;
            // 空地双击 = 跑过去: 沿视线前进找到第一个落到地面以下的点, 当目的地发包
            var ray = Cam.ScreenPointToRay(screen);
            // The ray is marched in 40-unit steps, up to 300 steps or 12000 units. The first step
            // that ends at or below ground is then bisected.
            const float step = 40f;
            float t = 0;
            for (var steps = 0; steps < 300; steps++)
            {
                t += step;
                var at = ray.GetPoint(t);
                if (at.y > Ground(at)) continue;
                float lo = t - step, hi = t; // 从"地面以上"到"地面以下"二分收敛
                // Twelve halvings shrink the 40-unit bracket to about 0.01 units (40/4096).
                for (var i = 0; i < 12; i++)
                {
                    var mid = (lo + hi) / 2; var p = ray.GetPoint(mid);
                    if (p.y <= Ground(p)) hi = mid; else lo = mid;
                }
                var dest = ray.GetPoint(hi);
                var me = Me;
                if (me != null) SendMove(me.ViewPos, dest);
                WorldCoords.FromUnity(dest, out var dx, out var dy, out var dz);
                Status = $"跑过去：x {dx}、y {dy}";
                return;
            }
            Status = "那里没有地面";
        }

        private void Interact(int id)
        {
            // 再次选中当前目标即互动
            TargetRequests.Select(S, id, false);
        }
        /// <summary>
        /// Returns -1e5 where no streamer or terrain height exists, so such points count as above
        /// ground and marching continues.
        /// </summary>
        float Ground(Vector3 p) { WorldCoords.FromUnity(p, out var x, out var y, out var z); return World != null ? World.HeightAt(x, y) ?? -1e5f : -1e5f; }

        /// <summary>点了谁: 屏幕上角色身体范围或头顶名字区域命中, 取离相机最近的; 自己只在没点中别人时才算;
        /// 都没命中再问 PickExtra.</summary>
        int Pick(Vector2 screen)
        {
            // A hit on the own actor is kept apart in selfBody and only returned when no other
            // actor was hit.
            int best = 0, selfBody = 0; float bestD = float.MaxValue;
            // 点选容差随屏幕分辨率放大
            var pickR = 12f * Mathf.Max(1f, Mathf.Min(Screen.width, Screen.height) / 1080f);
            var myId = S.World.Me != null ? S.World.Me.ObjectId : 0;
            // Converted to top-left GUI coordinates to match NameRect.
            var mouse = new Vector2(screen.x, Screen.height - screen.y);
            foreach (var kv in Dir.Views)
            {
                var a = kv.Value;
                var o = a.Obj;
                if (o == null) continue;
                var pos = a.transform.position;
                // Height is twice the collision height, at least 10, and radius is at least 5, so
                // tiny or zero collision sizes stay clickable.
                var h = Mathf.Max(10f, o.CollisionHeight * 2f);
                var r = Mathf.Max(5f, o.CollisionRadius);
                var s = Cam.WorldToScreenPoint(pos);
                var topS = Cam.WorldToScreenPoint(pos + Vector3.up * h);
                // Actors behind the camera or deeper than 3000 are skipped.
                if (s.z <= 0 || s.z > 3000) continue;
                var edgeS = Cam.WorldToScreenPoint(pos + Vector3.up * h * .5f + Cam.transform.right * r);
                var centerS = Cam.WorldToScreenPoint(pos + Vector3.up * h * .5f);
                var rectW = Mathf.Max(Mathf.Abs(edgeS.x - centerS.x), pickR);
                var rectMinY = Mathf.Min(s.y, topS.y) - pickR * .5f;
                var rectMaxY = Mathf.Max(s.y, topS.y) + pickR * .5f;
                // 屏幕上的身体矩形: 高 = 脚到头顶, 半宽 = 碰撞半径对应的屏宽 (至少 pickR)
                var hit = screen.x >= centerS.x - rectW && screen.x <= centerS.x + rectW &&
                         screen.y >= rectMinY && screen.y <= rectMaxY;
                if (!hit && NameRect != null)
                {
                    // 点在头顶名字上也算选中
                    var nr = NameRect(kv.Key);
                    hit = nr.HasValue && nr.Value.Contains(mouse);
                }
                if (!hit) continue;
                if (kv.Key == myId) selfBody = myId;
                else if (s.z < bestD) { bestD = s.z; best = kv.Key; }
            }
            // PickExtra is asked whenever no other actor was hit, even if the own actor was.
            if (best == 0 && PickExtra != null)
            {
                var x = PickExtra(screen, pickR);
                if (x != 0) return x;
            }
            return best != 0 ? best : selfBody;
        }

        /// <summary>屏幕坐标 (左下原点) 转成 GUI 坐标后询问是否按在 UI 上.</summary>
        bool OverUi(Vector2 bottomLeft) =>
            IsOverUi != null && IsOverUi(new Vector2(bottomLeft.x, Screen.height - bottomLeft.y));

        void ReadInput(out Vector2 stick, out Vector2 look, out Vector2? doubleTap, out Vector2? singleTap)
        {
            stick = look = Vector2.zero; doubleTap = singleTap = null;
            var half = Screen.width * .5f;
            // Stick full deflection is reached at this pixel distance: the larger of 60 or 12% of
            // screen height, times the mobile scale.
            var radius = Mathf.Max(60f, Screen.height * .12f) * L2.UI.Common.L2Gui.Mobile;
            if (Input.touchCount > 0)
            {
                // 数一数没按在 UI 上、仍在屏幕上的手指
                var free = 0;
                for (int i = 0; i < Input.touchCount; i++)
                {
                    var t = Input.GetTouch(i);
                    // A free finger is one not owned by UI, not just beginning over UI, and not
                    // ending this frame.
                    if (!_uiFingers.Contains(t.fingerId) && (t.phase != TouchPhase.Began || !OverUi(t.position))
                        && t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled)
                        free++;
                }
                // Records when the first free finger landed after none were down.
                if (free >= 1 && _freePrev == 0) _firstDownT = Time.time;
                // 捏合只在两指几乎同时落下, 或没有摇杆手指时才开始, 免得先后落下的摇杆+视角被当成捏合
                if (free >= 2 && _freePrev < 2 && !_pinch && (Time.time - _firstDownT) < .35f || free >= 2 && _freePrev < 2 && !_pinch && _stickId == -2)
                {
                    _pinch = true;
                    _stickId = -2; _lookId = -2;   // 进入捏合先放掉前面的摇杆/视角
                    _lastTapTime = -1f;            // 别把捏合的那下算成双击
                }
                _freePrev = free;

                for (int i = 0; i < Input.touchCount; i++)
                {
                    var t = Input.GetTouch(i);
                    // A touch that begins over UI is claimed by UI for its whole life.
                    if (t.phase == TouchPhase.Began && OverUi(t.position)) { _uiFingers.Add(t.fingerId); continue; }
                    if (_uiFingers.Contains(t.fingerId))
                    {
                        if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) _uiFingers.Remove(t.fingerId);
                        continue;
                    }
                    // 捏合中的手指不再当作摇杆或视角
                    if (_pinch) continue;
                    if (t.phase == TouchPhase.Began)
                    {
                        // The left half starts the stick and the right half the look drag. Each
                        // accepts only one finger at a time.
                        if (t.position.x < half && _stickId == -2)
                        { _stickId = t.fingerId; _stickNow = _stickOrigin = t.position; }
                        else if (t.position.x >= half && _lookId == -2)
                        { _lookId = t.fingerId; _lookLast = t.position; }
                        // Down position and time are set for every beginning finger. Tap measures
                        // against them.
                        _downPos = t.position; _downTime = Time.time;
                    }
                    if (t.fingerId == _stickId) _stickNow = t.position;
                    if (t.fingerId == _lookId && t.phase == TouchPhase.Moved)
                    { look += t.position - _lookLast; _lookLast = t.position; }
                    if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                    {
                        if (t.fingerId == _stickId) _stickId = -2;
                        if (t.fingerId == _lookId) _lookId = -2;
                        // The OS tap count of two or more, within 60 px of the down point, counts
                        // as a double directly; otherwise Tap applies its own timing.
                        if (t.tapCount >= 2 && (t.position - _downPos).magnitude <= 60)
                        { doubleTap = t.position; _lastTapTime = -1f; }
                        else Tap(t.position, ref doubleTap, ref singleTap);
                    }
                }
                // Offset is divided by radius and clamped to length 1.
                if (_stickId != -2) stick = Vector2.ClampMagnitude((_stickNow - _stickOrigin) / radius, 1);
            }
            else
            {
                _pinch = false; _freePrev = 0; // 触摸没了, 捏合结束, 鼠标重新接管
                var mouse = (Vector2)Input.mousePosition;
                // The mouse uses id -1 with the same half-screen split. A press over UI starts
                // neither stick nor look.
                if (Input.GetMouseButtonDown(0)) { _downPos = mouse; _downTime = Time.time; if (!OverUi(mouse)) { if (mouse.x < half) { _stickId = -1; _stickNow = _stickOrigin = mouse; } else { _lookId = -1; _lookLast = mouse; } } }
                if (Input.GetMouseButton(0))
                {
                    if (_stickId == -1) _stickNow = mouse;
                    if (_lookId == -1) { look += mouse - _lookLast; _lookLast = mouse; }
                }
                if (Input.GetMouseButtonUp(0))
                {
                    // Release clears both roles, then the release point is tested as a tap.
                    _stickId = -2; _lookId = -2;
                    if (!OverUi(mouse)) Tap(mouse, ref doubleTap, ref singleTap);
                }
                if (_guiDouble.HasValue)
                {
                    if (doubleTap == null && !OverUi(_guiDouble.Value)) // 被 IMGUI 吃掉的双击由 OnGUI 补上
                    { doubleTap = _guiDouble; singleTap = null; _lastTapTime = -1; _downTime = float.NegativeInfinity; }
                    _guiDouble = null;
                }
                if (_stickId == -1) stick = Vector2.ClampMagnitude((_stickNow - _stickOrigin) / radius, 1);
                var keys = IsTyping != null && IsTyping() ? Vector2.zero
                    : new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
                // Keyboard axes replace the drag stick with a unit vector unless typing.
                if (keys.sqrMagnitude > .01f) stick = keys.normalized;
            }
            // Dead zone: stick lengths below 0.15 count as no input.
            if (stick.magnitude < .15f) stick = Vector2.zero;
        }

        void Tap(Vector2 pos, ref Vector2? doubleTap, ref Vector2? singleTap)
        {
            // 时限加上一帧的时长, 低帧率下轻点/双击不会被吞掉
            var minFrame = Time.deltaTime;
            // Rejects a tap that drifted more than 25 px or was held longer than 0.3 s plus one
            // frame.
            if ((pos - _downPos).magnitude > 25 || Time.time - _downTime > .3f + minFrame) return;
            // A second tap within 0.35 s plus one frame and within 60 px of the previous one is a
            // double; at 30 fps the window is about 0.383 s.
            if (_lastTapTime > 0 && Time.time - _lastTapTime < .35f + minFrame && (pos - _lastTapPos).magnitude < 60)
            { doubleTap = pos; _lastTapTime = -1; }
            else
            {
                _lastTapTime = Time.time; _lastTapPos = pos; singleTap = pos;
            }
        }

        // IMGUI 吃掉事件时 Input 看不到的双击, 由 OnGUI 记下
        Vector2? _guiDouble;
        // 捏合从两指落下开始, 直到所有手指抬起才结束
        bool _pinch; int _freePrev; float _firstDownT;

        void OnGUI()
        {
            // IMGUI 坐标转成屏幕坐标 (左下原点)
            var e = Event.current;
            // Only left-button presses with a click count of two or more are recorded, flipped to
            // bottom-left screen coordinates.
            if (e != null && e.type == EventType.MouseDown && e.button == 0 && e.clickCount >= 2)
                _guiDouble = new Vector2(e.mousePosition.x, Screen.height - e.mousePosition.y);
        }
    }
}
