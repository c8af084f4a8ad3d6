/*
 * When the test mode is "world", this component creates itself after the scene loads and runs a
 * complete client session. It signs in to the login server, picks a server and connects the game
 * client. It then picks a character automatically, and once in the world it spawns the actor views
 * and lets the player select, walk and attack. Update pumps the network every frame, but it only
 * runs input, camera and trace once OnEntered has created _director. OnGUI rebuilds _uiRects and
 * stamps _guiClickFrame, and HandleInput reads both so that button presses never count as clicks
 * on the world.
 */
using System;
using System.Collections.Generic;
using L2.Actor.Presence;
using L2.Net.Game;
using L2.State;
using L2.State.Combat;
using L2.State.Lobby;
using L2.State.Movement;
using L2.State.Objects;
using L2.State.Target;
using L2.World.Coords;
using UnityEngine;
using L2.Net.Login;

namespace L2.Boot
{
    /// <summary>
    /// 世界试点：把登录、进世界、看见周围、点名选中、自己走、看战斗，接起来的一支试点。
    /// 起动就自动连、自动进角色（是测试用途）。
    /// </summary>
    public sealed class WorldPilotScreen : MonoBehaviour
    {
        /// <summary>
        /// A press that moves more than 12 screen pixels becomes a camera drag; a smaller press
        /// counts as a tap on release.
        /// </summary>
        private const float DragThresholdPixels = 12f;
        /// <summary>
        /// FollowCamera aims at this many units above the view's position, because that position is
        /// at the feet.
        /// </summary>
        private const float HeadLift = 35f;

        /// <summary>
        /// Created in Start, and disposed in OnDestroy, OnApplicationPause and OnApplicationQuit.
        /// </summary>
        private GameClient _game;
        private GameSession _s;
        private ActorDirector _director;   // 世界里的角色和怪物
        private Camera _cam;

        // ——— 头顶跟随视角——手机直接拖移动＝转镜头；电脑左键拖转镜头、滚轮拉远／拉近 ———
        private float _camYaw = 180f;        // 镜头水平角度
        /// <summary>
        /// Zooming keeps this between 80 and 900.
        /// </summary>
        private float _camDist = 260f;       // 镜头距离
        /// <summary>
        /// Dragging keeps this between 5 and 75 degrees.
        /// </summary>
        private float _camPitch = 28f;       // 上下角度
        private Vector3 _pressPos;         // 按下的位置（分清「拖移视角」跟「点按」）
        /// <summary>
        /// Set once a press passes the drag threshold, and during a two-finger pinch, so the
        /// release is not treated as a tap.
        /// </summary>
        private bool _dragging;
        private bool _pressOnUi;
        /// <summary>
        /// Zero means there is no earlier pinch sample, so the first two-finger frame only records
        /// the finger distance.
        /// </summary>
        private float _lastPinch;

        private Transform _destMark;
        private Transform _srvMark;

        /// <summary>
        /// The styles are built lazily inside OnGUI, because GUI.skin can only be read there.
        /// </summary>
        private GUIStyle _style;
        private GUIStyle _small;
        private GUIStyle _small2;
        /// <summary>
        /// Starting at -10 lets the "more than one frame since a button click" test pass from the
        /// first frames on.
        /// </summary>
        private int _guiClickFrame = -10;
        private readonly List<Rect> _uiRects = new List<Rect>();

        /// <summary>
        /// Starting at -1 lets the first trace log a line, unless MoveSeq itself is -1.
        /// </summary>
        private int _loggedSeq = -1;
        private string _moveLine = "";
        private readonly List<string> _log = new List<string>();

        /// <summary>测试设定的模式不是 world 就不演这个试点。</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoStart()
        {
            // Any other mode leaves the scene without this pilot.
            if (TestSettings.Mode != "world")
            {
                return;
            }

            var go = new GameObject("世界试点");
            // Keeps the pilot and its connection alive across scene loads.
            DontDestroyOnLoad(go);
            go.AddComponent<WorldPilotScreen>();
        }

        private void Say(string m)
        {
            // Keeps a rolling window of 8 lines; adding a ninth removes the oldest.
            _log.Add(DateTime.Now.ToString("HH:mm:ss ") + m);
            if (_log.Count > 8)
            {
                _log.RemoveAt(0);
            }
            Debug.Log("[世界试点] " + m);
        }

        private async void Start()
        {
            Application.runInBackground = true;   // 切出去连接不散、状态不停推
            // Without settings the method stops before setting up the scene or connecting.
            var cfg = TestSettings.Read();
            if (cfg == null)
            {
                Say("找不到测试设定：" + TestSettings.FilePath);
                return;
            }

            // Missing keys fall back to these defaults; a missing account or password stays null
            // and is passed on as is.
            var host = cfg.TryGetValue("host", out var h) ? h : "127.0.0.1";
            var port = cfg.TryGetValue("port", out var p) ? int.Parse(p) : 2106;
            var serverId = cfg.TryGetValue("server", out var sv) ? int.Parse(sv) : 0;
            cfg.TryGetValue("account", out var account);
            cfg.TryGetValue("password", out var password);

            // The scene is built before the login awaits, so the screen is already drawn while
            // connecting.
            SetupScene();

            try
            {
                Say($"连登录服 {host}:{port} …");
                var login = new LoginClient();
                var servers = await login.AuthenticateAsync(host, port, account, password);
                // A server id of 0 means "choose one": the last server used if the login reports a
                // nonzero one, otherwise the first server listed.
                if (serverId == 0)
                {
                    serverId = login.LastServer != 0 ? login.LastServer : servers[0].Id;
                }

                var ticket = await login.SelectServerAsync(serverId);

                _game = new GameClient();
                // A disconnect is only logged; this handler does not reconnect.
                _game.Disconnected += why =>
                {
                    Say("断线：" + why);
                };
                _s = new GameSession(_game);

                // ——— 自动走完进服流程：角色列表→上次用的（或第一个）角色→进世界 ———
                _s.Lobby.ListChanged += () =>
                {
                    var chars = _s.Lobby.Characters;
                    if (chars.Count == 0)
                    {
                        Say("测试帐号还没有角色");
                        return;
                    }
                    // The character flagged LastUsed wins, otherwise the first slot; for example,
                    // with slots A and B(LastUsed), B is selected.
                    var slot = chars.Find(c => c.LastUsed) ?? chars[0];
                    LobbyRequests.SelectCharacter(_s, slot.Slot);
                };
                // OnEntered creates _director, and that is what lets Update start handling input
                // and the camera.
                _s.World.EnteredWorld += OnEntered;
                // A target id of 0 means the target was cleared.
                _s.Target.Changed += id => Say(id == 0 ? "目标取消" : "选中：" + Describe(id));
                _s.Combat.Attacked += a =>
                {
                    // Attacks can arrive before my own object exists, so they are ignored until
                    // then.
                    if (_s.World.Me == null)
                    {
                        return;
                    }
                    // 只报跟我有关的攻击：我打别人或别人打我
                    int myId = _s.World.Me.ObjectId;
                    // Only the first hit's target is checked against my id.
                    if (a.AttackerId != myId && a.Hits[0].TargetId != myId)
                    {
                        return;
                    }
                    string r;
                    if (a.Hits[0].Miss)
                    {
                        r = "没打中";
                    }
                    else
                    {
                        // A hit of 120 that is critical reads "120（暴击）".
                        r = a.Hits[0].Damage + (a.Hits[0].Critical ? "（暴击）" : "");
                    }
                    Say($"{Describe(a.AttackerId)} 打 {Describe(a.Hits[0].TargetId)}：{r}");
                };
                _s.Combat.Died += d =>
                {
                    Say(Describe(d.ObjectId) + " 倒下了");
                };

                // Every handler is attached before connecting, so no event raised during the
                // handshake goes unheard.
                await _game.ConnectAsync(ticket);
            }
            catch (LoginException e)
            {
                Say("登录被拒：" + e.Message);
            }
            catch (Exception e)
            {
                Say("出错：" + e.GetType().Name + "：" + e.Message);
            }
        }

        // ---------------------------------------------------------------------

        /// <summary>摄像机、清屏色、太阳光、环境光和一块暂代的地面。</summary>
        private void SetupScene()
        {
            // An existing main camera is reused; otherwise a bare camera is created.
            _cam = Camera.main != null ? Camera.main : new GameObject("Camera").AddComponent<Camera>();
            _cam.nearClipPlane = 2f;
            // The far plane matches the 20000 ray length used in Tap.
            _cam.farClipPlane = 20000f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.55f, 0.68f, 0.82f);

            // A directional sun is added only when the scene has no light of its own.
            if (FindAnyObjectByType<Light>() == null)
            {
                var sun = new GameObject("太阳").AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.intensity = 1.1f;
                sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            }
            RenderSettings.ambientLight = new Color(0.45f, 0.45f, 0.5f);

            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "地面（暂代）";
            ground.transform.localScale = new Vector3(800f, 1f, 800f);
            ground.GetComponent<Renderer>().material.color = new Color(0.36f, 0.45f, 0.3f);
            // Removing the collider keeps Tap's rays from hitting the ground; ground clicks are
            // resolved against a mathematical plane instead.
            Destroy(ground.GetComponent<Collider>());
        }

        // ---------------------------------------------------------------------

        private void OnEntered()
        {
            var me = _s.World.Me;
            // Making my spawn position the origin keeps the Unity coordinates near zero around the
            // player.
            WorldCoords.SetOrigin(me.X, me.Y, me.Z);

            // A null model is passed on when the file is missing, and the message says a pillar is
            // drawn instead.
            byte[] maleModel = null;
            var path = System.IO.Path.Combine(TestSettings.ClientData, "Animations", "MFighter-绑骨.glb");
            if (System.IO.File.Exists(path))
            {
                maleModel = System.IO.File.ReadAllBytes(path);
            }
            else
            {
                Say("找不到男战士模型，玩家先用柱子：" + path);
            }
            _director = new GameObject("角色们").AddComponent<ActorDirector>();
            _director.Init(_s, maleModel);

            // ——— 标出服务器眼里的目的地和我的位置 ———
            _destMark = Marker("目的地（服务器）", Color.yellow);
            _srvMark = Marker("我的位置（服务器）", Color.white);

            Say($"进入世界：{me.Name} Lv{me.Level}，周围 {_s.World.CountNpcs()} 个 NPC／怪物、{_s.World.CountPlayers()} 个玩家");
        }

        // ---------------------------------------------------------------------

        private void Update()
        {
            // Pumping comes before the early return, so packets, including the one that enters the
            // world, are processed before _director exists.
            _game?.Pump(200);

            if (_s?.World.Me == null || _director == null)
            {
                return;
            }
            // Input runs first, so the camera uses this frame's angles, and the trace runs last.
            HandleInput();
            FollowCamera();
            TraceMe();
        }

        // ---------------------------------------------------------------------

        private static Transform Marker(string name, Color c)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            // Without a collider, markers never block or catch a Tap ray.
            Destroy(go.GetComponent<Collider>());
            go.transform.localScale = new UnityEngine.Vector3(8f, 8f, 8f);   // 球，「球心在哪」立刻看得出
            go.GetComponent<Renderer>().material.color = c;
            return go.transform;
        }

        /// <summary>把自己「服务器说的」跟「实际画成的」都记下来——定位「点了走到底而服务器其实拉回来」。</summary>
        private void TraceMe()
        {
            var me = _s.World.Me;

            // Lifting by 4 raises the marker spheres above the feet point.
            Vector3 servedAt = WorldCoords.ToUnity(me.X, me.Y, me.Z) + UnityEngine.Vector3.up * 4f;
            _srvMark.position = servedAt;
            // The destination marker is hidden whenever the server reports me as not moving.
            _destMark.gameObject.SetActive(me.Moving);
            if (me.Moving)
            {
                _destMark.position = WorldCoords.ToUnity(me.DestX, me.DestY, me.DestZ) + UnityEngine.Vector3.up * 4f;
            }

            // 每次移动只记一笔
            if (me.MoveSeq == _loggedSeq)
            {
                return;
            }
            _loggedSeq = me.MoveSeq;

            // My view can be missing; the drawn-position part is then left empty.
            _director.Views.TryGetValue(me.ObjectId, out var view);
            string drawn = "";
            if (view != null)
            {
                // Only the horizontal coordinates are shown, so the height is discarded.
                WorldCoords.FromUnity(view.ViewPos, out int vx, out int vy, out _);
                drawn = $"画面({vx},{vy})";
            }

            string toTarget = "";
            if (_s.Target.MyTargetId != 0 && _s.World.All.TryGetValue(_s.Target.MyTargetId, out var target))
            {
                // The distances are flat 2D distances in server units, computed in double so the
                // squared values cannot overflow int; a gap of 3 and 4 gives 5.
                double fromServed = Math.Sqrt((double)(target.X - me.X) * (target.X - me.X) + (double)(target.Y - me.Y) * (target.Y - me.Y));
                double fromDest = Math.Sqrt((double)(target.X - me.DestX) * (target.X - me.DestX) + (double)(target.Y - me.DestY) * (target.Y - me.DestY));
                toTarget = $" 目标({target.X},{target.Y}) 服务器位置离目标{fromServed:0} 目的地离目标{fromDest:0}";
            }

            // The snap value comes from the view and is shown as 0 when there is no view.
            float snap = view != null ? view.LastSnap : 0f;
            _moveLine = $"{me.LastMoveKind}：服务器({me.X},{me.Y}) 目的地({me.DestX},{me.DestY}) 停距{me.StopDistance} {drawn} 拉回{snap:0}{toTarget}";
            Debug.Log("[世界试点][移动] " + _moveLine);
        }

        private void HandleInput()
        {
            // —— 滚轮拉远／拉近 ——手机没滚轮，改捏合
            float wheel = Input.mouseScrollDelta.y;
            // With two fingers the frame only zooms: it sets no camera angle and makes no tap.
            if (Input.touchCount == 2)
            {
                // 双指只管捏合，不拖视角，也不当点按
                float d = (Input.GetTouch(0).position - Input.GetTouch(1).position).magnitude;
                if (_lastPinch > 0f)
                {
                    // Spreading the fingers 50 pixels apart gives 1.0, so the distance is
                    // multiplied by 0.9; for example, 260 becomes 234.
                    wheel = (d - _lastPinch) * 0.02f;
                    _camDist = Mathf.Clamp(_camDist * (1f - wheel * 0.1f), 80f, 900f);
                }
                _lastPinch = d;
                // Marking the pinch as a drag stops the lift of the last finger from selecting or
                // walking.
                _dragging = true;
                return;
            }
            _lastPinch = 0f;

            if (Mathf.Abs(wheel) > 0.01f)
            {
                // One wheel notch up (+1) moves the camera 10% closer; one notch down moves it 10%
                // farther; both stay within 80 to 900.
                _camDist = Mathf.Clamp(_camDist * (1f - wheel * 0.1f), 80f, 900f);
            }

            if (Input.GetMouseButtonDown(0))
            {
                _pressPos = Input.mousePosition;
                _dragging = false;
                // Whether the press began on a button is decided once, at press time.
                _pressOnUi = OverUi(_pressPos);
            }

            // 落在 OnGUI 按钮上的那一按整个是 UI 的——既不拖视角也不当成点世界
            if (_pressOnUi)
            {
                // The whole press is swallowed until release, and the flag is cleared on release
                // so the next press is judged on its own.
                if (Input.GetMouseButtonUp(0))
                {
                    _pressOnUi = false;
                }
                return;
            }

            if (Input.GetMouseButton(0))
            {
                var moved = Input.mousePosition - _pressPos;
                if (!_dragging && moved.magnitude > DragThresholdPixels)
                {
                    _dragging = true;
                }
                if (_dragging)
                {
                    _camYaw += Input.GetAxis("Mouse X") * 4f;             // 电脑：拖
                    // Dragging the mouse upward lowers the pitch, and the result stays within 5 to
                    // 75.
                    _camPitch = Mathf.Clamp(_camPitch - Input.GetAxis("Mouse Y") * 2f, 5f, 75f);
                    // On touch screens the finger delta is added on top of the mouse axes.
                    if (Input.touchCount == 1)
                    {
                        var d = Input.GetTouch(0).deltaPosition;          // 手机：直接拖背景转镜头
                        _camYaw += d.x * 0.25f;
                        _camPitch = Mathf.Clamp(_camPitch - d.y * 0.15f, 5f, 75f);
                    }
                }
            }

            // 刚按过按钮的那一两帧、或放开时落在 UI 上，都不当成点世界
            if (Input.GetMouseButtonUp(0) && !_dragging
                && UnityEngine.Time.frameCount - _guiClickFrame > 1 && !OverUi(Input.mousePosition))
            {
                Tap(Input.mousePosition);                                 // 普通点按：点人选中／点地面走去
            }
        }

        /// <summary>屏幕点在 OnGUI 绘制过的可点区域里吗（按 GUI 的 Y 朝下算）</summary>
        private bool OverUi(Vector3 screen)
        {
            // Input measures Y from the bottom of the screen and GUI measures it from the top, so
            // Y is flipped before testing the rects.
            var gui = new Vector2(screen.x, Screen.height - screen.y);
            foreach (var r in _uiRects)
            {
                if (r.Contains(gui))
                {
                    return true;
                }
            }
            return false;
        }

        private void Tap(Vector3 screen)
        {
            Ray ray = _cam.ScreenPointToRay(screen);
            // RaycastAll returns hits in no set order, so they are sorted nearest first and the
            // closest tagged object wins.
            var hits = Physics.RaycastAll(ray, 20000f);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                var tag = hit.collider.GetComponentInParent<WorldObjectTag>();
                // Colliders without a WorldObjectTag in their parents, and my own body, are
                // skipped so that objects behind them can be picked.
                if (tag == null || tag.ObjectId == _s.World.Me.ObjectId)
                {
                    continue;   // 自己不算
                }
                TargetRequests.Select(_s, tag.ObjectId);   // 点人（角色／怪物）＝选中它
                return;
            }

            // —— 点地面：射线跟玩家脚下那一高度的水平面相交
            Vector3 ground = WorldCoords.ToUnity(_s.World.Me.X, _s.World.Me.Y, _s.World.Me.Z);
            var plane = new Plane(UnityEngine.Vector3.up, ground);
            // A ray that is parallel to the plane, or that points away from it, gives no
            // destination, and the tap does nothing.
            if (plane.Raycast(ray, out float dist))
            {
                WorldCoords.FromUnity(ray.GetPoint(dist), out int x, out int y, out int z);
                Debug.Log($"[世界试点] 点地面 → 走向 ({x},{y},{z})，我在 ({_s.World.Me.X},{_s.World.Me.Y},{_s.World.Me.Z})");
                MoveRequests.MoveTo(_s, x, y, z);
            }
        }

        // ---------------------------------------------------------------------
        // 头顶跟随视角——一般游戏的视角就这么来
        // ---------------------------------------------------------------------

        private void FollowCamera()
        {
            // Until my view exists the camera keeps its last placement.
            if (!_director.Views.TryGetValue(_s.World.Me.ObjectId, out var mine))
            {
                return;
            }

            Vector3 head = mine.transform.position + UnityEngine.Vector3.up * HeadLift;    // 位置在脚底下，得看头顶
            Quaternion rot = Quaternion.Euler(_camPitch, _camYaw, 0);
            // The camera sits _camDist back along the rotated forward vector; with yaw 180, pitch
            // 28 and distance 260 it ends up about 122 units above the head and 230 units toward
            // +Z.
            _cam.transform.position = head - (rot * UnityEngine.Vector3.forward) * _camDist;
            _cam.transform.LookAt(head);
        }

        // ---------------------------------------------------------------------
        // 界面
        // ---------------------------------------------------------------------

        private string Describe(int id)
        {
            // Names fall back in order: "我" for myself, then "物件" plus the id if the object is
            // unknown, then its name, then its NPC id, then "物件" plus the id.
            if (_s.World.Me != null && id == _s.World.Me.ObjectId)
            {
                return "我";
            }
            if (!_s.World.All.TryGetValue(id, out var obj))
            {
                return "物件" + id;
            }
            if (!string.IsNullOrEmpty(obj.Name))
            {
                return obj.Name;
            }
            return obj is NpcObject npc ? $"NPC#{npc.NpcId}" : "物件" + id;
        }

        private void OnGUI()
        {
            if (_style == null)
            {
                // Font size scales with screen height; at 1080 pixels it is 33, and below 512
                // pixels it stays at the minimum of 16.
                _style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(16, Screen.height / 32) };
                _small = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.Max(13, Screen.height / 42),
                    alignment = TextAnchor.MiddleCenter
                };
            }

            // —— 头顶名字 ——
            if (_director != null && _cam != null)
            {
                foreach (var view in _director.Views.Values)
                {
                    Vector3 sp = _cam.WorldToScreenPoint(view.HeadPosition);
                    // A point behind the camera has z less than or equal to 0, and drawing it
                    // would put a mirrored label on screen.
                    if (sp.z <= 0f)
                    {
                        continue;   // 在镜头后面
                    }
                    GUI.color = _s.Target.MyTargetId == view.Obj.ObjectId ? Color.yellow : Color.white;
                    // The label is 240 wide and centred on the head, with Y flipped into GUI
                    // space.
                    GUI.Label(new Rect(sp.x - 120f, Screen.height - sp.y - 20f, 240f, 30f),
                        Describe(view.Obj.ObjectId) + (view.Obj.IsDead ? "（倒下）" : ""), _small);
                }
            }
            // Resets the tint so the yellow target colour does not leak into the later labels.
            GUI.color = Color.white;

            // —— 自己和目标的状态 ——
            float y = 10f;
            float line = _style.fontSize * 1.5f;
            var me = _s?.World.Me;
            if (me != null)
            {
                GUI.Label(new Rect(10f, y, Screen.width, line),
                    $"{me.Name} Lv{me.Level}\u3000血 {me.CurHp}/{me.MaxHp}\u3000魔 {me.CurMp}/{me.MaxMp}", _style);
                y += line;
            }
            // The target's HP is shown only when its MaxHp is above zero.
            if (_s != null && _s.Target.MyTargetId != 0 && _s.World.All.TryGetValue(_s.Target.MyTargetId, out var target))
            {
                GUI.Label(new Rect(10f, y, Screen.width, line),
                    "目标：" + Describe(target.ObjectId) + (target.MaxHp > 0 ? $"\u3000血 {target.CurHp}/{target.MaxHp}" : ""), _style);
                y += line;
            }
            if (_moveLine.Length > 0)
            {
                if (_small2 == null)
                {
                    _small2 = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(11, Screen.height / 55), wordWrap = true };
                }
                GUI.Label(new Rect(10f, y, Screen.width - 20, line * 2f), "查错 " + _moveLine, _small2);
                y += line * 2f;
            }

            // —— 最近的消息 ——
            for (int i = 0; i < _log.Count; i++)
            {
                // The messages are stacked up from the bottom, so the newest line sits one line
                // height plus 10 pixels above the screen edge.
                GUI.Label(new Rect(10f, Screen.height - (_log.Count - i) * line - 10f, Screen.width * 0.7f, line), _log[i], _style);
            }

            // —— 按钮（记下可点区域，点世界时避开） ——
            if (Event.current.type == EventType.Layout)
            {
                _uiRects.Clear();
            }
            if (_s != null && _s.Target.MyTargetId != 0)
            {
                float w = Screen.width * 0.14f;
                float h = Screen.height * 0.1f;
                // The attack button is stacked above the cancel button in the bottom-right corner,
                // each 14% of the screen wide and 10% of it tall.
                var attackRect = new Rect(Screen.width - w - 10f, Screen.height - h * 2f - 20f, w, h);
                var cancelRect = new Rect(Screen.width - w - 10f, Screen.height - h - 10f, w, h);
                if (Event.current.type == EventType.Layout)
                {
                    _uiRects.Add(attackRect);
                    _uiRects.Add(cancelRect);
                }
                if (GUI.Button(attackRect, "攻击", _style))
                {
                    // The frame stamp and _pressOnUi make HandleInput ignore this click's mouse
                    // release.
                    _guiClickFrame = UnityEngine.Time.frameCount;
                    _pressOnUi = true;
                    Debug.Log("[世界试点] 按攻击：" + Describe(_s.Target.MyTargetId));
                    CombatRequests.Attack(_s, _s.Target.MyTargetId, false);
                }
                if (GUI.Button(cancelRect, "取消目标", _style))
                {
                    _guiClickFrame = UnityEngine.Time.frameCount;
                    _pressOnUi = true;
                    TargetRequests.Cancel(_s);
                }
            }
        }

        private void OnDestroy()
        {
            _game?.Dispose();
        }

        private void OnApplicationPause(bool paused)
        {
            if (Application.isEditor)
            {
                return;
            }
            if (paused && _game != null)
            {
                // Outside the editor, pausing drops the connection, and nulling _game stops Update
                // from pumping it.
                _game.Dispose();
                _game = null;
            }
        }

        private void OnApplicationQuit()
        {
            // Nulling after disposal keeps OnDestroy from disposing the client a second time.
            _game?.Dispose();
            _game = null;
        }
    }
}
