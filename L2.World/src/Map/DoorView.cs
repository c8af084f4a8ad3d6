/*
 * Places door models for each streamed map block from an extracted JSON table. It moves each door
 * between closed and open poses to follow the server's door state, swaps meshes by damage grade,
 * and hides doors beyond fog range. A separate static class loads terrain height grids and answers
 * height queries. The door table is parsed on a background task started in Start; blocks that
 * stream in before it finishes wait in a pending set and are placed in Update once it completes.
 * Each placed door is indexed both by block, for unloading, and by door id, so a server update
 * reaches every copy with that id. GeoData keeps its regions in one cache guarded by a lock,
 * filled either by a background preload or by a blocking read on the first query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using L2.Data.Common;
using L2.State;
using L2.World.Coords;
using L2.World.Render;
using UnityEngine;

namespace L2.World.Map
{
    /// <summary>
    /// 门（Data/抽取门与船.bat 抽出来的 Maps/门与船.json）。
    ///
    /// 按地块摆出会动的门，开关由服务端的门状态照实画，攻破程度换对应的 mesh。
    ///
    /// 位置：BasePos（没给才用资料里的 l2）+ KeyPos[0] 是关着的位置，开着的位置把 KeyPos[0] 换成 openPos。
    /// </summary>
    public sealed class DoorView : MonoBehaviour
    {
        /// <summary>
        /// Root folder that the JSON table and every model file path are resolved against.
        /// </summary>
        public string ClientData;
        public WorldStreamer Streamer;
        public GameSession S;
        /// <summary>摄像机距离剔除用它。</summary>
        public UnityEngine.Camera Cam;

        // 同一个模型文件会摆好几扇一模一样的门，各份自己读一遍模型太费，共用一份、各自摆。
        private static readonly Dictionary<string, GameObject> _protos = new Dictionary<string, GameObject>();

        /// <summary>
        /// One door record as read from the JSON. Positions stay in the data's own coordinates
        /// until Pose converts them; rotations are already Unity quaternions.
        /// </summary>
        private sealed class Entry
        {
            public string Actor, Class, File;
            public int DoorId;
            public Vector3 ClosedPos, OpenPos;
            public Quaternion ClosedRot, OpenRot;
            public Vector3 Scale = Vector3.one;
            public string[] Grades;      // MeshGrade[0..6]
            public float MoveTime = 1f;  // 秒：整段开/关动画走几秒
        }

        /// <summary>
        /// A placed instance of an Entry. Each placement of a block makes one Door per Entry, and
        /// several Doors may share one door id.
        /// </summary>
        private sealed class Door
        {
            public Entry E;
            public GameObject Go;
            public string Block;
            public float T;            // 0 关 1 开
            /// <summary>
            /// Target of the animation: T moves toward 1 when this is true and toward 0 when it is
            /// false.
            /// </summary>
            public bool WantOpen;
            public GameObject Model;
            public string ModelFile;   // 现在挂的是哪个 mesh
        }

        /// <summary>地块 → 这块上的门（资料编号）。</summary>
        private Dictionary<string, List<Entry>> _byBlock;
        /// <summary>资料正在背景读。读完再摆。</summary>
        private Task<Dictionary<string, List<Entry>>> _reading;
        /// <summary>资料还没到就先来了的地块要补的。</summary>
        private readonly HashSet<string> _pending = new HashSet<string>();

        /// <summary>
        /// Doors built for each block. A key exists, possibly with an empty list, once Place has
        /// run for that block, and that key is what stops a second placement.
        /// </summary>
        private readonly Dictionary<string, List<Door>> _placed = new Dictionary<string, List<Door>>();
        /// <summary>
        /// Maps a server door id to every placed Door with that id. Id 0 is never listed, and
        /// Remove drops a key when its list empties.
        /// </summary>
        private readonly Dictionary<int, List<Door>> _byDoorId = new Dictionary<int, List<Door>>();
        /// <summary>
        /// Doors whose T has not yet reached its target; Animate advances them and removes them on
        /// arrival.
        /// </summary>
        private readonly List<Door> _moving = new List<Door>();
        /// <summary>
        /// Hidden parent that holds the shared prototypes and survives scene loads.
        /// </summary>
        private static GameObject _protoRoot;

        /// <summary>
        /// Placed counts built doors; Failed counts entries whose model could not be built. Errors
        /// keeps the reason for each failed file.
        /// </summary>
        public int Placed, Failed;
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Starts true so the first Update applies server state. It is set again by the server
        /// change event and after the table arrives.
        /// </summary>
        private bool _dirty = true;
        private float _nextCull;

        /// <summary>
        /// Starts the background read and hooks block streaming. Blocks that are already loaded go
        /// to _pending, because the table cannot have arrived yet.
        /// </summary>
        void Start()
        {
            var json = Path.Combine(ClientData, "Maps", "门与船.json");
            if (File.Exists(json)) _reading = Task.Run(() => Read(json));
            else Debug.Log("[门] 没有 Maps/门与船.json（还没跑 抽取门与船.bat），门先不摆");

            if (Streamer != null)
            {
                Streamer.OnLoaded += b => Want(b.Name);
                Streamer.OnUnloaded += Remove;
                foreach (var b in Streamer.Loaded.Keys) _pending.Add(b);
            }
            if (S != null) S.WorldExtra.Changed += () => _dirty = true;
        }

        /// <summary>
        /// Places the block at once when the table is ready; otherwise queues it for Update.
        /// </summary>
        private void Want(string block)
        {
            if (_byBlock != null) Place(block);
            else _pending.Add(block);
        }

        void Update()
        {
            // Runs once, on the first frame after the read task finishes.
            if (_byBlock == null && _reading != null && _reading.IsCompleted)
            {
                if (_reading.IsFaulted)
                {
                    Debug.LogWarning("[门] 读 门与船.json 失败：" + _reading.Exception?.GetBaseException().Message);
                    // A failed read leaves an empty table, so nothing is retried and pending
                    // blocks place nothing.
                    _byBlock = new Dictionary<string, List<Entry>>();
                }
                else _byBlock = _reading.Result;
                _reading = null;
                foreach (var b in _pending)
                    if (Streamer == null || Streamer.Loaded.ContainsKey(b)) Place(b);
                _pending.Clear();
                _dirty = true;
            }

            if (_dirty && S != null) { _dirty = false; ApplyServer(); }
            Animate();
            // Distance culling runs twice a second rather than every frame.
            if (Time.time >= _nextCull) { _nextCull = Time.time + 0.5f; Cull(); }
        }

        /// <summary>服务端的门状态：把开/关和攻破程度画上去。</summary>
        private void ApplyServer()
        {
            // Server entries with id 0, or with no placed Door, are ignored; every other entry
            // updates all copies under its id.
            foreach (var d in S.WorldExtra.Doors.Values)
            {
                if (d.DoorId == 0) continue;
                if (!_byDoorId.TryGetValue(d.DoorId, out var list)) continue;
                foreach (var v in list)
                {
                    SetWant(v, !d.Closed);
                    SetGrade(v, d.Damage);   // 0 未摧毁，1~6 攻破程度
                }
            }
        }

        private void SetWant(Door v, bool open)
        {
            // An unchanged target leaves the animation alone; the Contains check keeps a door from
            // being listed twice.
            if (v.WantOpen == open) return;
            v.WantOpen = open;
            if (!_moving.Contains(v)) _moving.Add(v);
        }

        /// <summary>按攻破程度换 mesh。资料没列那一级就用原本的 mesh。</summary>
        private void SetGrade(Door v, int damage)
        {
            // Damage is clamped to 0..6 to index the seven-slot Grades array. With no Grades, or
            // an empty slot, the base File is used. Example: damage 9 reads slot 6.
            string file = v.E.Grades?[Mathf.Clamp(damage, 0, 6)];
            if (string.IsNullOrEmpty(file)) file = v.E.File;
            // If that file is already showing there is nothing to rebuild, so repeated server
            // updates cost little.
            if (file == v.ModelFile || v.Go == null) return;
            var proto = Proto(file);
            // If the graded model fails to build, the current model stays.
            if (proto == null) return;
            if (v.Model != null) UnityEngine.Object.Destroy(v.Model);
            v.Model = UnityEngine.Object.Instantiate(proto, v.Go.transform);
            v.Model.transform.localPosition = Vector3.zero;
            v.Model.transform.localRotation = Quaternion.identity;
            v.Model.transform.localScale = Vector3.one;
            v.ModelFile = file;
        }

        private void Animate()
        {
            // Walks backward so that RemoveAt does not skip the next element.
            for (int i = _moving.Count - 1; i >= 0; i--)
            {
                var v = _moving[i];
                if (v.Go == null) { _moving.RemoveAt(i); continue; }
                // Step is the fraction of the full travel covered this frame, with MoveTime
                // floored at 0.05 s. Example: MoveTime 2 and a 0.02 s frame give 0.01, so a full
                // swing takes 100 frames.
                float step = Time.deltaTime / Mathf.Max(0.05f, v.E.MoveTime);
                v.T = Mathf.MoveTowards(v.T, v.WantOpen ? 1f : 0f, step);
                Pose(v);
                // MoveTowards lands exactly on the target, so this equality test ends the
                // animation.
                if (v.T == (v.WantOpen ? 1f : 0f)) _moving.RemoveAt(i);
            }
        }

        /// <summary>按 T 在关/开两个姿势之间插值。</summary>
        private static void Pose(Door v)
        {
            var e = v.E;
            // Interpolation happens in data coordinates; WorldCoords.ToUnity converts only the
            // result.
            Vector3 p = Vector3.Lerp(e.ClosedPos, e.OpenPos, v.T);
            Quaternion q = Quaternion.Slerp(e.ClosedRot, e.OpenRot, v.T);
            v.Go.transform.localPosition = WorldCoords.ToUnity(p.x, p.y, p.z);
            v.Go.transform.localRotation = q;
        }

        private void Cull()
        {
            if (Cam == null) return;
            // The visibility radius is the current fog end plus 500, and squared distances are
            // compared. Example: fog end 1500 gives 2000, so the squared limit is 4,000,000.
            float fog2 = DisplayTiers.Current.FogEnd + 500f;
            var cp = Cam.transform.position;
            foreach (var list in _placed.Values)
                foreach (var v in list)
                    if (v.Go != null)
                    {
                        bool on = (v.Go.transform.position - cp).sqrMagnitude < fog2 * fog2;
                        // SetActive is called only when visibility changes.
                        if (v.Go.activeSelf != on) v.Go.SetActive(on);
                    }
        }

        // ---------- 摆出门 ----------

        private void Place(string block)
        {
            // A placed block is not placed again until Remove clears it.
            if (_placed.ContainsKey(block)) return;
            if (_byBlock == null || !_byBlock.TryGetValue(block, out var list)) return;

            var made = new List<Door>();
            // The block is registered before building, so it counts as placed even when every
            // model fails.
            _placed[block] = made;
            foreach (var e in list)
            {
                var proto = Proto(e.File);
                // A missing model skips only this entry.
                if (proto == null) { Failed++; continue; }
                var go = new GameObject("门 " + e.Actor + (e.DoorId != 0 ? " #" + e.DoorId : ""));
                go.transform.SetParent(transform, false);
                go.transform.localScale = e.Scale;
                var model = UnityEngine.Object.Instantiate(proto, go.transform);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one;
                StaticLod.StartStreaming(model, null);

                var d = new Door { E = e, Go = go, Block = block, Model = model, ModelFile = e.File };
                // A new door takes the current server state directly instead of waiting for
                // ApplyServer. If several server entries share the id, the last one seen wins.
                if (e.DoorId != 0 && S != null)
                    foreach (var n in S.WorldExtra.Doors.Values)
                        if (n.DoorId == e.DoorId)
                        {
                            // 进来时若已经开着，别让它演一遍「关→开」，直接摆开着的位置。
                            if (!n.Closed) { d.WantOpen = true; d.T = 1f; }
                            SetGrade(d, n.Damage);   // 摆出来就按当下的攻破程度立
                        }
                // Doors with no server entry are posed here at T 0, the closed pose.
                Pose(d);
                made.Add(d);
                if (e.DoorId != 0)
                {
                    if (!_byDoorId.TryGetValue(e.DoorId, out var l)) _byDoorId[e.DoorId] = l = new List<Door>();
                    l.Add(d);
                }
                Placed++;
            }
            Debug.Log($"[门] {block}：摆了 {made.Count} 扇（资料 {list.Count} 笔）");
        }

        private void Remove(string block)
        {
            // Unloading a block that was never placed only drops it from the queue, so Update will
            // not place it later.
            if (!_placed.TryGetValue(block, out var list)) { _pending.Remove(block); return; }
            foreach (var d in list)
            {
                if (d.E.DoorId != 0 && _byDoorId.TryGetValue(d.E.DoorId, out var l))
                {
                    l.Remove(d);
                    if (l.Count == 0) _byDoorId.Remove(d.E.DoorId);
                }
                // The door also leaves the animation list, so Animate stops touching it.
                _moving.Remove(d);
                if (d.Go != null) UnityEngine.Object.Destroy(d.Go);
            }
            _placed.Remove(block);
        }

        /// <summary>
        /// Returns the shared prototype for a model file and builds it on first request. Failures
        /// are cached as null as well, so a bad file is read and reported once for as long as the
        /// static cache lives.
        /// </summary>
        private GameObject Proto(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (_protos.TryGetValue(file, out var p)) return p;
            p = null;
            // The root is inactive so prototypes never render. It survives scene loads because the
            // static cache outlives the scene.
            if (_protoRoot == null)
            {
                _protoRoot = new GameObject("门原型（共用，不显示）");
                _protoRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_protoRoot);
            }
            var full = Path.Combine(ClientData, file);
            try
            {
                if (File.Exists(full))
                {
                    p = StaticModel.Build(File.ReadAllBytes(full),
                        Path.GetFileNameWithoutExtension(file));
                    p.transform.SetParent(_protoRoot.transform, false);
                }
                else Errors.Add("找不到 " + file);
            }
            catch (Exception ex) { Errors.Add(file + "：" + ex.Message); }
            if (p == null) Debug.LogWarning("[门] 模型读不了：" + file);
            _protos[file] = p;
            return p;
        }

        // ---------- 读资料 ----------

        private static Dictionary<string, List<Entry>> Read(string path)
        {
            // 抽出来的数字可能写成 Infinity/NaN，JSON 不接受，替成 0。
            var bad = MiniJson.Parse(File.ReadAllText(path)
                .Replace("-Infinity", "0").Replace("Infinity", "0").Replace("NaN", "0")) as Dictionary<string, object>;
            // Runs on the task pool from Start, so it builds only plain data and no scene objects.
            // Each key under maps is a block name; blocks without door entries get no key in the
            // result.
            var maps = MiniJson.O(bad, "maps");
            var result = new Dictionary<string, List<Entry>>();
            if (maps == null) return result;
            foreach (var kv in maps)
            {
                if (!(kv.Value is List<object> objs)) continue;
                var list = new List<Entry>();
                foreach (var ho in objs)
                {
                    if (!(ho is Dictionary<string, object> o)) continue;
                    var cls = MiniJson.S(o, "class") ?? "";
                    var actor = MiniJson.S(o, "actor") ?? "";
                    // Non-door objects and entries without a model file are dropped here.
                    if (!IsDoor(cls, actor)) continue;
                    var file = MiniJson.S(o, "file");
                    if (string.IsNullOrEmpty(file)) continue;

                    var e = new Entry { Actor = actor, Class = cls, File = file, DoorId = MiniJson.I(o, "doorId", 0) };
                    var props = MiniJson.O(o, "props");
                    // 关着 = BasePos（没有就用 l2）+ KeyPos[0]；开着 = 把 KeyPos[0] 换成 openPos。朝向同理。
                    var l2 = V3(MiniJson.A(o, "l2"));
                    // Example: BasePos (100,200,0) with KeyPos[0] (0,0,10) and openPos (0,0,300)
                    // gives closed (100,200,10) and open (100,200,300).
                    var abs = Vec(props, "BasePos") ?? l2 ?? Vector3.zero;
                    var rel = Vec(props, "KeyPos[0]") ?? Vector3.zero;
                    var relOpen = V3(MiniJson.A(o, "openPos")) ?? rel;
                    e.ClosedPos = abs + rel;
                    e.OpenPos = abs + relOpen;
                    var rot = V3(MiniJson.A(o, "rotator"));
                    // Rotator components are summed in rotator units before conversion.
                    var absRot = Vec(props, "BaseRot") ?? rot ?? Vector3.zero;
                    var relRot = Vec(props, "KeyRot[0]") ?? Vector3.zero;
                    var relRotOpen = V3(MiniJson.A(o, "openRot")) ?? relRot;
                    e.ClosedRot = RotatorToUnity(absRot + relRot);
                    e.OpenRot = RotatorToUnity(absRot + relRotOpen);
                    var sc = V3(MiniJson.A(o, "scale"));
                    if (sc != null) e.Scale = sc.Value;
                    // Only a positive number replaces the one-second default.
                    if (props != null && props.TryGetValue("MoveTime", out var mt) && mt is double mtd && mtd > 0)
                        e.MoveTime = (float)mtd;
                    if (props != null)
                        for (int g = 0; g <= 6; g++)
                        {
                            // Slot 0 is keyed as plain MeshGrade; slots 1 to 6 carry an index
                            // suffix.
                            if (!props.TryGetValue(g == 0 ? "MeshGrade" : "MeshGrade[" + g + "]", out var mg)) continue;
                            if (mg is string ms && ms.Contains(".")) // 写法 "包.对象"
                            {
                                if (e.Grades == null) e.Grades = new string[7];
                                // Only the first and last dotted parts are used: A.B.C becomes
                                // StaticMeshes/A/C.glb. A value without a dot leaves the slot
                                // null, which SetGrade treats as the base model.
                                var parts = ms.Split('.');
                                e.Grades[g] = "StaticMeshes/" + parts[0] + "/" + parts[parts.Length - 1] + ".glb";
                            }
                        }
                    list.Add(e);
                }
                if (list.Count > 0) result[kv.Key] = list;
            }
            return result;
        }

        /// <summary>类名带 mover/door 的算门；船之类的不摆。</summary>
        private static bool IsDoor(string cls, string actor)
        {
            // Exclusions are checked first, so a class containing both ship and mover is not a
            // door.
            var c = cls.ToLowerInvariant();
            if (c.Contains("boat") || c.Contains("ship") || c.Contains("vehicle")) return false;
            return c.Contains("mover") || c.Contains("door");
        }

        /// <summary>Unreal 的 rotator（65536 = 一圈）换成 Unity 的旋转：
        /// yaw 绕上轴不翻，pitch 和 roll 反向。常数是 360/65536 度。</summary>
        private static Quaternion RotatorToUnity(Vector3 pyr) =>
            Quaternion.AngleAxis(pyr.y * (360f / 65536f), Vector3.up)
            * Quaternion.AngleAxis(-pyr.x * (360f / 65536f), Vector3.right)
            * Quaternion.AngleAxis(-pyr.z * (360f / 65536f), Vector3.forward);

        private static Vector3? V3(List<object> a)
        {
            // Each of the first three elements must be a double; anything else yields null, so
            // callers fall back to their defaults.
            if (a == null || a.Count < 3 || !(a[0] is double) || !(a[1] is double) || !(a[2] is double)) return null;
            return new Vector3((float)(double)a[0], (float)(double)a[1], (float)(double)a[2]);
        }

        /// <summary>Vector/Rotator 有时直接写成 [x,y,z]，有时外面再包一层列表，两样都接。</summary>
        private static Vector3? Vec(Dictionary<string, object> props, string key)
        {
            if (props == null || !props.TryGetValue(key, out var v)) return null;
            if (!(v is List<object> l)) return null;
            var r = V3(l);
            if (r != null) return r;
            // In the wrapped form, the first inner list that reads as three numbers wins.
            foreach (var x in l) if (V3(x as List<object>) is Vector3 q) return q;
            return null;
        }
    }

    /// <summary>
    /// 地理资料（.l2j 高度格子）：按 L2 坐标查地面高度，大块按需或预先读进内存。
    /// </summary>
    public static class GeoData
    {
        /// <summary>
        /// Grid origin in world coordinates. Cells are 16 units, so these points map to cell index
        /// 0.
        /// </summary>
        private const int WorldMinX = -655360, WorldMinY = -589824;

        /// <summary>
        /// D is the raw file; Off holds, for each of the 65536 blocks, the byte offset of its type
        /// byte.
        /// </summary>
        private sealed class Region { public byte[] D; public int[] Off; } // 小块起点
        /// <summary>
        /// Keyed by rx*1000 + ry. Example: region (3,7) is 3007. Keys stay distinct while ry is
        /// below 1000.
        /// </summary>
        private static readonly Dictionary<int, Region> _regions = new Dictionary<int, Region>();
        /// <summary>
        /// Regions whose file was absent or unreadable in Get. They are not looked up again until
        /// Clear.
        /// </summary>
        private static readonly HashSet<int> _missing = new HashSet<int>();
        /// <summary>
        /// Guards _regions and _loading against the preload tasks.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Folder holding the rx_ry.l2j files; Preload captures it at call time.
        /// </summary>
        public static string Dir;

        /// <summary>已读在内存里的大块数。</summary>
        public static int Loaded { get { lock (_lock) return _regions.Count; } }

        /// <summary>
        /// Regions with a preload task in flight.
        /// </summary>
        private static readonly HashSet<int> _loading = new HashSet<int>();
        /// <summary>在后台预读一块大块，走进去的时候已经有了。</summary>
        public static void Preload(int rx, int ry)
        {
            int key = rx * 1000 + ry; var dir = Dir;
            lock (_lock)
            {
                // The region is reserved under the lock, so two calls for the same region start
                // only one read.
                if (_regions.ContainsKey(key) || _missing.Contains(key) || _loading.Contains(key)) return;
                _loading.Add(key);
            }
            System.Threading.Tasks.Task.Run(() =>
            {
                Region r = null;
                try
                {
                    var path = Path.Combine(dir ?? "", rx + "_" + ry + ".l2j");
                    // A missing or bad file is swallowed and not added to _missing, so a later
                    // Height call tries again through Get.
                    if (File.Exists(path)) r = Parse(File.ReadAllBytes(path));
                }
                catch { r = null; }
                lock (_lock)
                {
                    _loading.Remove(key);
                    // Does not replace a region that Get stored in the meantime.
                    if (r != null && !_regions.ContainsKey(key)) _regions[key] = r;
                }
            });
        }

        /// <summary>丢掉一块大块，省内存。</summary>
        public static void Unload(int rx, int ry)
        {
            int key = rx * 1000 + ry;
            // Only the in-memory copy goes; a later Height call reads the file again.
            lock (_lock) _regions.Remove(key);
        }

        /// <summary>大块切开看：65536 小块，种类 0 平（2 字节高度）、1 满（64 格 × 2 字节）、
        /// 2 多层（64 格，每格 层数 + 层数 × 2 字节）。按读取长度走完每块，把起点表建出来。</summary>
        private static Region Parse(byte[] d)
        {
            var off = new int[65536];
            int p = 0;
            for (int i = 0; i < 65536; i++)
            {
                off[i] = p;
                // A multi-layer cell with 3 layers takes 1 + 3*2 = 7 bytes. Reading past the end
                // of d throws, and Preload's catch turns that into no region.
                int kind = d[p++];
                if (kind == 0) { p += 2; }
                else if (kind == 1) p += 128;
                else if (kind == 2) { for (int k = 0; k < 64; k++) p += 1 + d[p] * 2; }
                else throw new IOException("小块种类不对：" + kind);
            }
            return new Region { D = d, Off = off };
        }

        /// <summary>
        /// Blocking load used by Height: reads and indexes the file on the calling thread and
        /// records any failure in _missing.
        /// </summary>
        private static Region Get(int rx, int ry)
        {
            int key = rx * 1000 + ry;
            lock (_lock) if (_regions.TryGetValue(key, out var cached)) return cached;
            if (_missing.Contains(key)) return null;
            var path = Path.Combine(Dir ?? "", rx + "_" + ry + ".l2j");
            if (!File.Exists(path)) { _missing.Add(key); Debug.Log($"[地理资料] 没有 {rx}_{ry}.l2j，这块退回用地形高度"); return null; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var d = File.ReadAllBytes(path);
            var off = new int[65536];
            int p = 0;
            try
            {
                // Same scan as Parse; any exception here, including reading past the end, marks
                // the region missing.
                for (int i = 0; i < 65536; i++)
                {
                    off[i] = p;
                    int kind = d[p++];
                    if (kind == 0) { p += 2; }
                    else if (kind == 1) p += 128;
                    else if (kind == 2) { for (int k = 0; k < 64; k++) p += 1 + d[p] * 2; }
                    else throw new IOException("小块种类不对：" + kind);
                }
            }
            catch (Exception e) { _missing.Add(key); Debug.LogWarning($"[地理资料] {rx}_{ry}.l2j 读坏了：{e.Message}"); return null; }
            var region = new Region { D = d, Off = off };
            lock (_lock) _regions[key] = region;
            Debug.Log($"[地理资料] 读入 {rx}_{ry}.l2j（{d.Length / 1024} KB，{sw.ElapsedMilliseconds} 毫秒）");
            return region;
        }

        /// <summary>
        /// Example: bytes 0x35,0x01 give 0x0135, masked to 0x0130 = 304, shifted to 152; bytes
        /// 0xF0,0xFF give -16, then -8.
        /// </summary>
        private static int H(byte[] d, int p) => (short)((d[p] | (d[p + 1] << 8)) & 0xFFF0) >> 1; // 低 4 位不是高度，去掉后带符号右移一位

        /// <summary>读 L2 坐标 (x,y) 的地面高度。一格叠了几层时用 zHint 挑层。
        /// 格索引：(坐标-最小) >> 4；大块 2048 格见方，小块 8 格见方。</summary>
        public static int? Height(int x, int y, int zHint) => HeightCore(x, y, zHint, false);

        /// <summary>只查已经在内存里的大块，没有就返回 null，不读盘。</summary>
        public static int? HeightIfLoaded(int x, int y, int zHint) => HeightCore(x, y, zHint, true);

        private static int? HeightCore(int x, int y, int zHint, bool loadedOnly)
        {
            // Example: gx 2050 and gy 10 give region (1,0), local cell (2,10), block index 1 and
            // inner cell 18.
            int gx = (x - WorldMinX) >> 4, gy = (y - WorldMinY) >> 4;
            // Positions left of or below the origin have no data.
            if (gx < 0 || gy < 0) return null;
            int rx = gx >> 11, ry = gy >> 11;
            int key = rx * 1000 + ry;
            Region g;
            lock (_lock) _regions.TryGetValue(key, out g);
            // Only the loadedOnly path is sure not to touch the disk.
            if (g == null && !loadedOnly) g = Get(rx, ry);
            if (g == null) return null;
            int lx = gx & 0x7FF, ly = gy & 0x7FF;
            // Blocks are laid out x-major, 256 per block column of x.
            int blk = g.Off[((lx >> 3) << 8) + (ly >> 3)];
            var d = g.D; int kind = d[blk++];
            int inner = ((lx & 7) << 3) + (ly & 7);
            // A flat block holds one height for all 64 cells, read as a plain signed 16-bit value
            // without H's masking.
            if (kind == 0) return (short)(d[blk] | (d[blk + 1] << 8));
            if (kind == 1) return H(d, blk + inner * 2);
            // 种类 2：多层，取不高于 zHint+32 的最高层，没有就退最近的一层。
            for (int k = 0; k < inner; k++) blk += 1 + d[blk] * 2;
            int n = d[blk++]; int best = 0, bd = int.MaxValue, highAboveHint = int.MinValue;
            for (int i = 0; i < n; i++)
            {
                int h = H(d, blk + i * 2);
                int dd = Math.Abs(h - zHint);
                if (dd < bd) { bd = dd; best = h; }
                // Example: zHint 100 with layers 50, 140 and 300. The nearest layer is 140, but
                // the highest at or below 132 is 50, so 50 is returned.
                if (h <= zHint + 32 && h > highAboveHint) highAboveHint = h;
            }
            if (highAboveHint != int.MinValue) return highAboveHint;
            return best;
        }

        // 清掉已读的大块和读取中的记录。
        public static void Clear() { lock (_lock) { _regions.Clear(); _loading.Clear(); } _missing.Clear(); }
    }
}
