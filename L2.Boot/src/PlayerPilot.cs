/*
 * The map pilot's own hero, with no server behind it. Input is read the way GameControls reads
 * it (left half of the screen = stick, right half = turning the view, taps and double taps), but
 * every move is carried out here: the rig runs over the streamed ground, picks people of the crowd
 * by projecting their bodies onto the screen, and the follow camera is placed behind it.
 */
using System;
using UnityEngine;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.World.Coords;
using L2.World.Map;

namespace L2.Boot
{
    /// <summary>
    /// 地图试点的主角（不接服务器）：左半屏拖＝跑、右半屏拖（或右键）＝转视角、单击人＝选目标、
    /// 双击地面＝跑过去、双击人＝跑到面前；电脑上 WASD 也能跑。镜头跟着主角走。
    /// </summary>
    public sealed class PlayerPilot : MonoBehaviour
    {
        public Camera Cam;
        public WorldStreamer World;
        /// <summary>点选的对象从这群人里找；null 时点不到人。</summary>
        public CrowdLod Crowd;
        public CharacterRig Rig;
        /// <summary>屏幕点（GUI 坐标）落在按钮上时为真：这时不算点击也不算拖。</summary>
        public Func<Vector2, bool> IsOverButtons;
        /// <summary>
        /// Camera angles in degrees, as in GameControls: Pitch stays within -35..75, and a negative
        /// pitch looks up.
        /// </summary>
        public float Yaw, Pitch = 18f;
        public float CamDist = 300f;
        /// <summary>跑步速度（每秒几单位）。</summary>
        public float RunSpeed = 160f;
        /// <summary>最后做了什么，给画面左上显示。</summary>
        public string Status = "";
        /// <summary>选中或取消（null）目标时叫一声。</summary>
        public Action<LodActor> OnSelect;
        public LodActor Selected { get; private set; }

        string _wait, _run, _act;
        float _actUntil;
        /// <summary>双击地面跑去的点；双击人时跟着那个人跑（_chase）。</summary>
        Vector3? _dest;
        LodActor _chase;
        MoveMarker _marker;

        // Same finger roles and tap rules as GameControls: -2 = nobody, -1 = the mouse.
        int _stickId = -2, _lookId = -2;
        Vector2 _stickOrigin, _stickNow, _lookLast, _downPos, _lastTapPos;
        float _downTime, _lastTapTime = -1f;
        bool _rmb;

        const int GroundMask = 1 << 30;

        /// <summary>字段都设好以后调用：模型转正、找好跑步和站立的动作、视角对准主角的朝向。</summary>
        public void Init()
        {
            if (Rig != null)
            {
                Rig.FaceParentForward();
                _wait = Rig.FindClip("Wait_1HS", "Wait");
                _run = Rig.FindClip("Run_1HS", "Run");
                if (_wait != null) Rig.Play(_wait);
            }
            Yaw = transform.eulerAngles.y;
            Status = "站着";
        }

        public void ClearTarget()
        {
            Selected = null;
            _chase = null;
            OnSelect?.Invoke(null);
            Status = "取消目标";
        }

        /// <summary>
        /// Plays the first clip the rig has among anims once, facing the target if there is one.
        /// Running stops; the next move cancels the action.
        /// </summary>
        public void Act(string[] anims)
        {
            if (Rig == null || anims == null) return;
            string clip = Rig.FindClip(anims);
            if (clip == null) return;
            _dest = null;
            _chase = null;
            if (Selected != null) Face(Selected.transform.position - transform.position);
            Rig.Play(clip, false, true, 0.1f);
            _act = clip;
            _actUntil = Time.time + Mathf.Max(0.2f, Rig.ClipLength(clip));
        }

        void Update()
        {
            if (Cam == null) return;
            ReadInput(out Vector2 stick, out Vector2 look, out Vector2? singleTap, out Vector2? doubleTap);
            // The same rates as GameControls: 100 px across turns 25 degrees, 100 px up lowers
            // Pitch by 20 degrees, and one scroll notch brings the camera 10 % closer.
            Yaw += look.x * 0.25f;
            Pitch = Mathf.Clamp(Pitch - look.y * 0.2f, -35f, 75f);
            CamDist = Mathf.Clamp(CamDist * (1f - Input.mouseScrollDelta.y * 0.10f), 60f, 1200f);
            if (singleTap.HasValue) OnTap(singleTap.Value, false);
            if (doubleTap.HasValue) OnTap(doubleTap.Value, true);

            Vector3 move = Vector3.zero;
            if (stick.sqrMagnitude > 0.01f)
            {
                // Pushing the stick takes over from any run-to point.
                _dest = null;
                _chase = null;
                if (_marker != null) _marker.Hide();
                move = Quaternion.Euler(0f, Yaw, 0f) * new Vector3(stick.x, 0f, stick.y);
            }
            else
            {
                // Running to a person stops 40 units short of them, on the side we come from.
                if (_chase != null)
                {
                    Vector3 away = transform.position - _chase.transform.position;
                    away.y = 0f;
                    _dest = _chase.transform.position + (away.sqrMagnitude > 1f ? away.normalized : Vector3.back) * 40f;
                }
                if (_dest.HasValue)
                {
                    Vector3 d = _dest.Value - transform.position;
                    d.y = 0f;
                    float left = d.magnitude;
                    if (left <= RunSpeed * Time.deltaTime + 1f)
                    {
                        transform.position = new Vector3(_dest.Value.x, transform.position.y, _dest.Value.z);
                        if (_chase != null) { Face(_chase.transform.position - transform.position); Status = "到了「" + _chase.Label + "」面前"; }
                        _dest = null;
                        _chase = null;
                        if (_marker != null) _marker.Hide();
                    }
                    else move = d / left;
                }
            }
            Step(move);
            if (_marker != null) _marker.Tick(transform.position, Cam);
            PlaceCamera();
        }

        /// <summary>按 move（长度 0～1）跑一帧、贴地、转向和换动作。</summary>
        void Step(Vector3 move)
        {
            bool running = move.sqrMagnitude > 0.0001f;
            if (running)
            {
                Vector3 p = transform.position + move * RunSpeed * Time.deltaTime;
                WorldCoords.FromUnity(p, out int wx, out int wy, out _);
                // Off the streamed ground the hero keeps its height.
                float? ground = World != null ? World.HeightAt(wx, wy) : (float?)null;
                if (ground.HasValue) p.y = ground.Value;
                transform.position = p;
                Face(move);
                _act = null;
            }
            // A run to a point keeps its own text until it arrives.
            if (running && !_dest.HasValue) Status = "跑";
            else if (!running && Status == "跑") Status = "站着";
            if (Rig == null) return;
            // A one-shot action plays to its end unless the hero moves.
            if (_act != null && Time.time < _actUntil) return;
            _act = null;
            string want = running ? _run : _wait;
            if (want != null && Rig.Current != want) Rig.Play(want);
        }

        void Face(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir);
        }

        /// <summary>跟随相机：GameControls 的做法，贴地时抬到地面以上 15。</summary>
        void PlaceCamera()
        {
            Vector3 focus = transform.position + Vector3.up * 45f;
            L2.World.Render.DisplayTiers.SetEye(focus);
            Vector3 desired = focus - Quaternion.Euler(Pitch, Yaw, 0f) * Vector3.forward * CamDist;
            WorldCoords.FromUnity(desired, out int dx, out int dy, out _);
            float? dh = World != null ? World.HeightAt(dx, dy) : (float?)null;
            if (dh.HasValue && desired.y < dh.Value + 15f) desired.y = dh.Value + 15f;
            Cam.transform.position = desired;
            Cam.transform.LookAt(focus);
        }

        // ─── 点击 → 选人 / 跑过去 ───
        void OnTap(Vector2 screen, bool dbl)
        {
            LodActor hit = Pick(screen);
            if (hit != null)
            {
                if (hit != Selected)
                {
                    Selected = hit;
                    OnSelect?.Invoke(hit);
                }
                Status = "选目标：" + hit.Label;
                if (dbl) { _chase = hit; _dest = null; Status = "跑到「" + hit.Label + "」面前"; }
                return;
            }
            if (!dbl) return;
            Ray ray = Cam.ScreenPointToRay(screen);
            float t = GroundHit(ray, out Vector3 normal);
            if (t <= 0f) { Status = "那里没有地面"; return; }
            Vector3 dest = ray.GetPoint(t);
            _chase = null;
            _dest = dest;
            if (_marker == null) _marker = MoveMarker.Create();
            _marker.Show(dest, normal);
            WorldCoords.FromUnity(dest, out int tx, out int ty, out _);
            Status = $"跑过去：x {tx}、y {ty}";
        }

        /// <summary>
        /// Distance along the ray to the ground, or -1 when there is none. Same walk as
        /// GameControls: 40-unit steps until below the streamed terrain, 12 halvings, then a
        /// physics ray on layer 30 wins when something (a roof, a bridge) is nearer.
        /// </summary>
        float GroundHit(Ray ray, out Vector3 normal)
        {
            normal = Vector3.up;
            float found = -1f, t = 0f;
            const float dt = 40f;
            for (int i = 0; i < 300 && found < 0f; i++)
            {
                t += dt;
                Vector3 p = ray.GetPoint(t);
                if (p.y > Ground(p)) continue;
                float lo = t - dt, hi = t;
                for (int k = 0; k < 12; k++)
                {
                    float mid = (lo + hi) / 2f;
                    Vector3 q = ray.GetPoint(mid);
                    if (q.y <= Ground(q)) hi = mid; else lo = mid;
                }
                found = hi;
            }
            if (Physics.Raycast(ray, out RaycastHit rh, found > 0f ? found : 20000f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                found = rh.distance;
                if (rh.normal.y > 0.5f) normal = rh.normal;
            }
            return found;
        }

        float Ground(Vector3 p)
        {
            WorldCoords.FromUnity(p, out int wx, out int wy, out _);
            float? h = World != null ? World.HeightAt(wx, wy) : (float?)null;
            return h ?? -100000f;
        }

        /// <summary>
        /// The crowd member whose body box (60 high, 15 around, at least pad wide) holds the
        /// screen point, nearest to the camera first; null when nobody is there.
        /// </summary>
        LodActor Pick(Vector2 screen)
        {
            if (Crowd == null) return null;
            float pad = 12f * Mathf.Max(1f, Mathf.Min(Screen.width, Screen.height) / 1080f);
            LodActor best = null;
            float bestZ = float.MaxValue;
            foreach (LodActor a in Crowd.Actors)
            {
                if (a == null || !a.gameObject.activeInHierarchy) continue;
                Vector3 at = a.transform.position;
                Vector3 foot = Cam.WorldToScreenPoint(at);
                Vector3 top = Cam.WorldToScreenPoint(at + Vector3.up * 60f);
                if (foot.z <= 0f || foot.z > 3000f) continue;
                Vector3 mid = Cam.WorldToScreenPoint(at + Vector3.up * 30f);
                Vector3 side = Cam.WorldToScreenPoint(at + Vector3.up * 30f + Cam.transform.right * 15f);
                float half = Mathf.Max(Mathf.Abs(side.x - mid.x), pad);
                bool hit = screen.x >= mid.x - half && screen.x <= mid.x + half
                        && screen.y >= Mathf.Min(foot.y, top.y) - pad * 0.5f && screen.y <= Mathf.Max(foot.y, top.y) + pad * 0.5f;
                if (hit && foot.z < bestZ) { bestZ = foot.z; best = a; }
            }
            return best;
        }

        // ─── 输入 ───
        bool OverButtons(Vector2 bottomLeft) =>
            IsOverButtons != null && IsOverButtons(new Vector2(bottomLeft.x, Screen.height - bottomLeft.y));

        void ReadInput(out Vector2 stick, out Vector2 look, out Vector2? singleTap, out Vector2? doubleTap)
        {
            stick = Vector2.zero; look = Vector2.zero;
            singleTap = null; doubleTap = null;
            float mid = Screen.width * 0.5f;
            float r = Mathf.Max(60f, Screen.height * 0.12f);
            if (Input.touchCount > 0)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    Touch t = Input.GetTouch(i);
                    if (t.phase == TouchPhase.Began)
                    {
                        if (OverButtons(t.position)) continue;
                        if (t.position.x < mid && _stickId == -2) { _stickId = t.fingerId; _stickNow = _stickOrigin = t.position; }
                        else if (t.position.x >= mid && _lookId == -2) { _lookId = t.fingerId; _lookLast = t.position; }
                        _downPos = t.position; _downTime = Time.time;
                    }
                    if (t.fingerId == _stickId) _stickNow = t.position;
                    if (t.fingerId == _lookId && t.phase == TouchPhase.Moved) { look += t.position - _lookLast; _lookLast = t.position; }
                    if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                    {
                        bool mine = t.fingerId == _stickId || t.fingerId == _lookId;
                        if (t.fingerId == _stickId) _stickId = -2;
                        if (t.fingerId == _lookId) _lookId = -2;
                        if (mine) Tap(t.position, ref singleTap, ref doubleTap);
                    }
                }
                if (_stickId != -2) stick = Vector2.ClampMagnitude((_stickNow - _stickOrigin) / r, 1f);
            }
            else
            {
                Vector2 px = Input.mousePosition;
                // 右键：划动转视角
                if (Input.GetMouseButtonDown(1) && !OverButtons(px)) { _rmb = true; _lookLast = px; }
                if (_rmb && Input.GetMouseButton(1)) { look += px - _lookLast; _lookLast = px; }
                if (!Input.GetMouseButton(1)) _rmb = false;
                if (Input.GetMouseButtonDown(0) && !OverButtons(px))
                {
                    _downPos = px; _downTime = Time.time;
                    if (px.x < mid) { _stickId = -1; _stickNow = _stickOrigin = px; }
                    else { _lookId = -1; _lookLast = px; }
                }
                if (Input.GetMouseButton(0))
                {
                    if (_stickId == -1) _stickNow = px;
                    if (_lookId == -1) { look += px - _lookLast; _lookLast = px; }
                }
                if (Input.GetMouseButtonUp(0) && (_stickId == -1 || _lookId == -1))
                {
                    _stickId = -2; _lookId = -2;
                    Tap(px, ref singleTap, ref doubleTap);
                }
                if (_stickId == -1) stick = Vector2.ClampMagnitude((_stickNow - _stickOrigin) / r, 1f);
                // WASD/方向键：相对镜头的方向跑
                var k = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
                if (k.sqrMagnitude > 0.01f) stick = k.normalized;
            }
            // Dead zone, as in GameControls.
            if (stick.magnitude < 0.15f) stick = Vector2.zero;
        }

        /// <summary>GameControls 的判定：移动不到 25 像素、按住不到 0.3 秒才算点；0.35 秒内同一处再点一下算双击。</summary>
        void Tap(Vector2 pos, ref Vector2? singleTap, ref Vector2? doubleTap)
        {
            float tol = Time.deltaTime;
            if ((pos - _downPos).magnitude > 25f || Time.time - _downTime > 0.3f + tol) return;
            if (_lastTapTime > 0f && Time.time - _lastTapTime < 0.35f + tol && (pos - _lastTapPos).magnitude < 60f)
            { doubleTap = pos; _lastTapTime = -1f; }
            else { _lastTapTime = Time.time; _lastTapPos = pos; singleTap = pos; }
        }
    }
}
