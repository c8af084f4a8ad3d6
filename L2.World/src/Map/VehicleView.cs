/*
 * Places the session's vehicles in the world as ship or airship models under this component's
 * transform and animates them every frame. Start subscribes to the vehicle list's change event,
 * which only marks the view dirty. The next Update then runs Sync, which creates models for new
 * vehicles, corrects the positions of known ones and destroys models whose vehicle has left.
 * Between syncs, Update slides each ship toward its destination, turns its yaw, bobs surface ships
 * and handles airship exhaust fire and mast fading. Models are cloned from a static prototype
 * cache, so every .glb is loaded at most once per run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using L2.State;
using L2.State.Objects;
using L2.State.Vehicles;
using L2.World.Coords;
using L2.World.Render;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace L2.World.Map
{
    /// <summary>
    /// 把 Vehicles 里的载具摆到世界里 —— 海面的船和飞空艇。
    ///
    /// 船包 = 船身 + 船桅（各自一张模型）在船根下并排；
    /// 飘着 = 船身沿 z 写正弦，船就一直在自己中心附近轻轻起伏；
    /// 有航点就把航点当目标点，往那里滑、转偏航。坐标高度一律信包。
    /// </summary>
    public sealed class VehicleView : MonoBehaviour
    {
        /// <summary>
        /// Root data directory; every model path is combined with it in Proto.
        /// </summary>
        public string ClientData;
        public GameSession S;

        const string BodyFile = "StaticMeshes/L2_ship_L01_S/L2_ship_L01_base.glb";
        const string MastFile = "StaticMeshes/L2_ship_L01_S/L2_ship_L01_mast.glb";
        /// <summary>
        /// Static model cache keyed by relative file path and shared by every VehicleView instance.
        /// A failed load is stored as null, so that file is never tried again.
        /// </summary>
        static readonly Dictionary<string, GameObject> _protos = new Dictionary<string, GameObject>();

        /// <summary>飞空艇：真部件散件 —— 本体 + 两块 -绑骨的骨模型，
        /// 沿机身 z 方向按偏移摆放。</summary>
        const string AirDir = "StaticMeshes/L2_ship_L01_S/";
        const string AirBody = "fly_boat_body002";
        /// <summary>
        /// Each entry becomes an empty slot named after its file and placed at the given local z.
        /// The first slot is also what Sync looks up as the airship's mast.
        /// </summary>
        static readonly (string File, float Z)[] AirSkel = {
            ("fly_boat_body004-绑骨.glb", 0f),
            ("fly_boat_body003-绑骨.glb", -497.69f),
        };
        /// <summary>
        /// Steering position in UE axes; BuildAir swaps it to Unity order, giving local (0, 102,
        /// 363).
        /// </summary>
        static readonly Vector3 SteeringUe = new Vector3(363f, 0f, 102f);
        /// <summary>
        /// Supplied from outside and given the full path and a parent slot. If it is unset or
        /// returns null, BuildAir only logs a warning and the part is missing.
        /// </summary>
        public static Func<string, Transform, GameObject> SkelSpawn;

        // 海面起伏：6 秒一个周期、振幅 4m（一来一回 8m）。
        const float WaveTotalTime = 6f;
        /// <summary>
        /// With Phase in seconds, the bob is sin(Phase / 6 * 2π) * 4: at Phase 1.5 the hull sits 4
        /// above its base height, and at 4.5 it sits 4 below.
        /// </summary>
        const float WaveMaxHeight = 4f;

        /// <summary>飞空艇的火：两根排气管在机身两侧，火焰挂在那两端。
        /// 由上层传入生成/熄灭的办法。</summary>
        public static Func<string, Transform, Vector3, GameObject> FxSpawn;
        /// <summary>
        /// When this is unset, SetBurn destroys fire objects at once instead of fading them out.
        /// </summary>
        public static Action<GameObject> FxStop;
        /// <summary>UE 坐标（X,Y,Z）→ Unity 本地坐标（Y,Z,X）。</summary>
        static Vector3 UeLocal(float x, float y, float z)
        {
            // Example: UE (-560, 128, -110) becomes local (128, -110, -560), which is the
            // right-side exhaust position used below.
            return new Vector3(y, z, x);
        }

        /// <summary>
        /// Per-vehicle render state, kept between syncs. L2 is the current interpolated position in
        /// server coordinates and Yaw is in degrees.
        /// </summary>
        sealed class Ship
        {
            public GameObject Go;
            public Vector3 L2;
            public float Yaw;
            public float Phase;
            public bool Air;                                    // 飞空艇：不起伏
            public GameObject Steer;                            // 船舵骨模型（舵手上驾驶位时换壳）
            public bool Driving;
            public bool Burning;                                // 火已点着
            public GameObject Mast;                             // 飞空艇：遮桅杆用
            public readonly List<GameObject> Burns = new List<GameObject>();
            // 飞空艇遮桅杆：本机开着飞空艇、镜头近的时候桅杆变半透明。
            // MastAlpha=1 不透明；换回去时把渲染器的材质原样放回、自己建的材质销毁。
            public float MastAlpha = 1f;
            public readonly List<(UnityEngine.Renderer R, Material[] Orig)> MastMats = new List<(UnityEngine.Renderer, Material[])>();
        }

        readonly Dictionary<int, Ship> _ships = new Dictionary<int, Ship>();
        /// <summary>
        /// Starts true, so the first Update builds the ships without waiting for a change event.
        /// </summary>
        bool _dirty = true;

        void Start()
        {
            // The handler only sets the flag, so any number of changes within a frame cost a
            // single Sync in the next Update.
            if (S != null) S.Vehicles.Changed += () => _dirty = true;
        }

        // 第一帧就摆，不等 Changed 触发。
        void Update()
        {
            if (S == null) return;
            if (_dirty) { _dirty = false; Sync(); }

            float dt = Time.deltaTime;
            foreach (var kv in _ships)
            {
                Vehicle v;
                if (!S.Vehicles.Vehicles.TryGetValue(kv.Key, out v)) continue;
                var sh = kv.Value;

                // Only moving vehicles with a positive speed are interpolated here; stopped ones
                // are snapped to the server position by Sync.
                if (v.Moving && v.MoveSpeed > 0)
                {
                    var dest = new Vector3(v.DestX, v.DestY, v.DestZ);
                    sh.L2 = Vector3.MoveTowards(sh.L2, dest, v.MoveSpeed * dt);
                    // Heading is taken in the horizontal plane only. Turning stops once the ship
                    // is within 1 unit of the destination, so atan2 of a near-zero vector cannot
                    // make the yaw spin.
                    Vector3 d = dest - sh.L2; d.z = 0;
                    if (d.sqrMagnitude > 1)
                    {
                        float want = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                        // RotationSpeed 按 65536 一圈换算，没有就 720 度/秒
                        float turn = v.RotationSpeed > 0 ? v.RotationSpeed * 360f / 65536f : 720f;
                        // Example: a RotationSpeed of 16384 is a quarter turn, which gives 90
                        // degrees per second.
                        sh.Yaw = Mathf.MoveTowardsAngle(sh.Yaw, want, turn * dt);
                    }
                }

                // 飞空艇：火随移动开关
                if (sh.Air && v.Moving != sh.Burning) SetBurn(sh, v.Moving);

                // Phase only ever grows; Sync seeds it randomly within one period so neighbouring
                // ships do not bob in step.
                sh.Phase += dt;
                float bob = sh.Air ? 0f : Mathf.Sin(sh.Phase / WaveTotalTime * Mathf.PI * 2) * WaveMaxHeight;
                // The bob is added to the server z before conversion, so it moves the whole ship
                // root and leaves the stored L2 position untouched.
                sh.Go.transform.localPosition = WorldCoords.ToUnity(sh.L2.x, sh.L2.y, sh.L2.z + bob);
                sh.Go.transform.localRotation = Quaternion.Euler(0, sh.Yaw, 0);
                if (sh.Air) MastFade(sh, v);
            }
        }

        void Sync()
        {
            var live = new HashSet<int>();
            foreach (var v in S.Vehicles.Vehicles.Values)
            {
                live.Add(v.ObjectId);
                Ship sh;
                if (!_ships.TryGetValue(v.ObjectId, out sh))
                {
                    var go = v.AirShip ? BuildAir(v.ObjectId) : Build(v.ObjectId);
                    if (go == null) continue;
                    // If the model fails to build, no Ship is stored, so the vehicle is retried on
                    // every later Sync. The steering node and the first bone slot are found by the
                    // names that BuildAir gave them.
                    sh = new Ship { Go = go, Phase = UnityEngine.Random.value * WaveTotalTime,
                        Air = v.AirShip, Steer = v.AirShip ? go.transform.Find("舵")?.gameObject : null,
                        Mast = v.AirShip ? go.transform.Find(AirSkel[0].Item1)?.gameObject : null };
                    _ships[v.ObjectId] = sh;
                    sh.L2 = new Vector3(v.X, v.Y, v.Z);
                    sh.Yaw = WorldCoords.HeadingToYaw(v.Heading);
                    continue;
                }

                // 飞空艇：有舵手（Captain 非 0）就换成驾驶的舵壳。
                if (sh.Air) SetDriving(sh, v.Captain != 0);
                var to = new Vector3(v.X, v.Y, v.Z);
                // Compares squared distance, so the threshold is 300 units. A jump larger than
                // that, or a vehicle that has stopped, snaps to the server position and heading. A
                // small correction on a moving ship is left for Update to glide out.
                bool far = (to - sh.L2).sqrMagnitude > 300f * 300f;
                if (far || !v.Moving) { sh.L2 = to; sh.Yaw = WorldCoords.HeadingToYaw(v.Heading); }
            }
            // Removal keys are collected first because the dictionary cannot be changed while its
            // keys are being enumerated.
            var gone = new List<int>();
            foreach (var k in _ships.Keys) if (!live.Contains(k)) gone.Add(k);
            foreach (var k in gone)
            {
                // Restoring first puts the shared materials back and destroys the cloned fade
                // materials before the ship object goes.
                MastRestore(_ships[k]);
                if (_ships[k].Go != null) Destroy(_ships[k].Go);
                _ships.Remove(k);
            }
        }

        /// <summary>
        /// Builds a plain ship root holding a hull and an optional mast. It returns null without a
        /// hull, and the caller then skips the vehicle.
        /// </summary>
        GameObject Build(int objectId)
        {
            var bodyProto = Proto(BodyFile);
            if (bodyProto == null) return null;        // 不回退彩色块 —— 不是真模型的东西一律不摆
            var go = new GameObject("船 " + objectId);
            go.transform.SetParent(transform, false);
            var body = UnityEngine.Object.Instantiate(bodyProto, go.transform);
            body.name = "船身";
            StaticLod.StartStreaming(body);
            var mastProto = Proto(MastFile);
            if (mastProto != null)
            {
                var mast = UnityEngine.Object.Instantiate(mastProto, go.transform);
                mast.name = "船桅";
                StaticLod.StartStreaming(mast);
            }
            return go;
        }

        GameObject BuildAir(int objectId)
        {
            // 飞空艇：本体 + 两节 -绑骨骨模型按位置摆，舵是船头的骨模型壳
            // （舵手上去之后换成另一版），两侧排气管挂火。
            var body = Proto(AirDir + AirBody + ".glb");
            if (body == null) return null;
            var go = new GameObject("飞空艇 " + objectId);
            go.transform.SetParent(transform, false);
            var b = UnityEngine.Object.Instantiate(body, go.transform);
            b.name = AirBody;
            StaticLod.StartStreaming(b);
            // The slots sit along local z at the offsets from AirSkel, each turned 180 degrees
            // about y, and SkelSpawn fills each one.
            foreach (var (file, px) in AirSkel)
            {
                var slot = new GameObject(file);
                slot.transform.SetParent(go.transform, false);
                slot.transform.localPosition = new Vector3(0, 0, px);
                // 骨模型绕 y 转 180 度摆进来
                slot.transform.localRotation = Quaternion.Euler(0, 180, 0);
                if (SkelSpawn == null || SkelSpawn(AirDir + file, slot.transform) == null)
                    Debug.LogWarning("[船] 飞空艇零件没建起来 " + file);
            }
            var stNode = new GameObject("舵");
            stNode.transform.SetParent(go.transform, false);
            var sp = SteeringUe; stNode.transform.localPosition = new Vector3(sp.y, sp.z, sp.x);
            // Every airship starts with the empty steering shell; SetDriving changes it once a
            // captain appears.
            PutSteering(stNode, false);
            // 排气口：机身两侧 (-560,±128,-110)，UE→Unity 换轴。
            if (FxSpawn != null)
                for (int side = -1; side <= 1; side += 2)
                    FxSpawn("e_u107_airship_engine", go.transform, UeLocal(-560f, 128f * side, -110f));
            // The engine effects spawned here are not kept in Burns, so they stay for the ship's
            // lifetime; only the burn fire is switched on and off.
            return go;
        }

        /// <summary>过场用的飞空艇 —— 同一套真散件，
        /// flying 时火焰一起开。</summary>
        public GameObject BuildAirshipForScene(bool flying)
        {
            // Uses object id 0 and is never added to _ships, so Sync will not update or remove it;
            // the caller owns the returned object.
            var go = BuildAir(0);
            if (go == null) return null;
            go.name = "过场飞空艇";
            if (flying && FxSpawn != null)
                for (int side = -1; side <= 1; side += 2)
                    FxSpawn("e_u107_airship_burn", go.transform, UeLocal(-560f, 128f * side, -110f));
            return go;
        }

        /// <summary>舵（驾驶中 vs 空壳）—— 状态变了才换壳。</summary>
        void SetDriving(Ship sh, bool driving)
        {
            // Only a change of state rebuilds the shell, so repeated Syncs with the same captain
            // do nothing.
            if (sh.Steer == null || sh.Driving == driving) return;
            sh.Driving = driving;
            PutSteering(sh.Steer, driving);
        }

        void PutSteering(GameObject st, bool driving)
        {
            // Clears whatever shell is attached before instantiating the other version. If that
            // prototype is missing, the node is left empty.
            foreach (Transform c in st.transform) Destroy(c.gameObject);
            var proto = Proto(AirDir + (driving ? "fly_boat_steering002" : "fly_boat_steering001") + ".glb");
            if (proto == null) return;
            StaticLod.StartStreaming(UnityEngine.Object.Instantiate(proto, st.transform));
        }

        void SetBurn(Ship sh, bool on)
        {
            // The flag is set even when FxSpawn is unset, so Update does not call this again every
            // frame while the movement state stays the same.
            sh.Burning = on;
            if (on)
            {
                if (FxSpawn == null) return;
                for (int side = -1; side <= 1; side += 2)
                {
                    var fx = FxSpawn("e_u107_airship_burn", sh.Go.transform, UeLocal(-560f, 128f * side, -110f));
                    if (fx != null) sh.Burns.Add(fx);
                }
            }
            else
            {
                foreach (var g in sh.Burns)
                    if (g != null)
                    {
                        if (FxStop != null) FxStop(g);     // 淡出完再销毁
                        else UnityEngine.Object.Destroy(g);
                    }
                // Clearing after stopping means a later fire-on starts from an empty list and
                // never stops a stale object twice.
                sh.Burns.Clear();
            }
        }

        /// <summary>本机开着飞空艇、镜头近 → 桅杆半透明：
        /// 克隆材质改成半透明混合，按 _L2Alpha 调透明度。</summary>
        void MastFade(Ship sh, Vehicle v)
        {
            // Alpha runs from about 0.188 (48/255) up to 1. It is reduced only while the local
            // player is this airship's captain and the main camera is under 1500 units from a
            // point at the player's collision height. Example: at 600 units alpha is 0.6; from
            // 1000 to 1500 it clamps to 1.
            if (sh.Mast == null) return;
            float alpha = 1f;
            L2.State.Objects.PlayerObject me = S.World.Me;
            Camera mc = Camera.main;
            if (me != null && mc != null && v.Captain != 0 && v.Captain == me.ObjectId)
            {
                Vector3 here = transform.TransformPoint(WorldCoords.ToUnity(me.X, me.Y, me.Z + me.CollisionHeight));
                float dist = Vector3.Distance(mc.transform.position, here);
                // 够近才遮 —— 1500 之外桅杆照旧
                if (dist < 1500f) alpha = Mathf.Clamp(dist / 1000f, 48f / 255f, 1f);   // α 最低 0.1882
            }
            // Changes under 0.005 are ignored, so material floats are not rewritten every frame
            // while the camera holds still.
            if (Mathf.Abs(alpha - sh.MastAlpha) < 0.005f) return;
            // Full opacity means the original materials go back and the clones are freed, rather
            // than keeping a transparent material at alpha 1.
            if (alpha >= 0.999f) { MastRestore(sh); return; }
            // Clones are made only once per fade. MastMats keeps each renderer with its original
            // array so MastRestore can swap it back; null slots stay null in the clone array.
            if (sh.MastMats.Count == 0)                                         // 第一下：建半透明材质换上
            {
                foreach (var r in sh.Mast.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    // 克隆材质，不改共享的原材质。
                    var orig = r.sharedMaterials;
                    var fadeMats = new Material[orig.Length];
                    for (int i = 0; i < orig.Length; i++)
                    {
                        if (orig[i] == null) continue;
                        var m = new Material(orig[i]);
                        m.name = orig[i].name + "（半透明）";
                        m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        m.SetFloat("_ZWrite", 0f);
                        m.renderQueue = 3000;                                             // Transparent
                        fadeMats[i] = m;
                    }
                    sh.MastMats.Add((r, orig));
                    r.sharedMaterials = fadeMats;
                }
                Debug.Log("[船] 自己开飞空艇、镜头拉近：桅杆变半透明");
            }
            sh.MastAlpha = alpha;
            // The renderers now hold the cloned materials, so setting _L2Alpha here affects only
            // this mast.
            foreach (var (r, _) in sh.MastMats)
            {
                if (r == null) continue;
                foreach (var m in r.sharedMaterials)
                    if (m != null) m.SetFloat("_L2Alpha", alpha);
            }
        }

        /// <summary>
        /// Safe to call when nothing is faded: the list is then empty and only MastAlpha is reset.
        /// Renderers destroyed in the meantime are skipped.
        /// </summary>
        void MastRestore(Ship sh)
        {
            foreach (var (r, orig) in sh.MastMats)
            {
                if (r == null) continue;
                var fadeMats = r.sharedMaterials;
                r.sharedMaterials = orig;
                foreach (var m in fadeMats)
                    if (m != null) UnityEngine.Object.Destroy(m);
            }
            sh.MastMats.Clear();
            sh.MastAlpha = 1f;
        }

        // 隐藏的模板树：同一个 .glb 只建一次，后面每艘船只 Instantiate
        static GameObject _protoRoot;

        /// <summary>
        /// Returns a cached, hidden prototype for the path, building it the first time. Callers
        /// must Instantiate the result, never use it directly.
        /// </summary>
        GameObject Proto(string file)
        {
            GameObject g;
            if (_protos.TryGetValue(file, out g)) return g;
            g = null;
            if (_protoRoot == null)
            {
                _protoRoot = new GameObject("船原型（共用，不显示）");
                _protoRoot.SetActive(false);
                // Inactive and kept across scene loads, so prototypes never render and stay valid
                // for later VehicleViews. Clones keep the prototype's own active flag and show
                // once they are parented under an active ship.
                UnityEngine.Object.DontDestroyOnLoad(_protoRoot);
            }
            var full = Path.Combine(ClientData, file);
            try
            {
                if (File.Exists(full))
                {
                    g = StaticModel.Build(File.ReadAllBytes(full), Path.GetFileNameWithoutExtension(file));
                    g.transform.SetParent(_protoRoot.transform, false);
                }
                else Debug.LogWarning("[船] 找不到模型 " + full);
            }
            catch (Exception e) { Debug.LogWarning("[船] 模型读不了 " + file + "：" + e.Message); }
            // A null result is cached on purpose, so a missing or unreadable file logs its warning
            // only once.
            _protos[file] = g;
            return g;
        }
    }
}
