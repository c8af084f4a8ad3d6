/*
 * Places one map block's objects from its JSON layout as clones of shared prototypes, nearest to a
 * focus point first. BuildSteps reads and sorts the layout (in the background unless the budget is
 * unlimited). It then queues background decodes through ModelPrep, finishes each prototype on the
 * main thread when first needed, and yields whenever a frame's budget is spent. Prototypes,
 * pending decodes and reference counts are static and shared by every placer. Use counts a file
 * once per placer, Release returns those counts when leaving a map, and Trim later destroys
 * prototypes that stay idle past a timeout or over the pool limit. Load runs the whole iterator at
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using L2.World.Coords;
using L2.World.Render;
using L2.Data.Common;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace L2.World.Map
{
    public sealed class MapPlacer
    {
        public GameObject Root;
        /// <summary>
        /// Collects layout read failures, decode errors and prototype build exceptions; placement
        /// continues past them.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Failed counts entries whose prototype is null, including entries with no file.
        /// </summary>
        public int Placed, Failed;
        public int Prototypes;    // 这张图新建了几个原型
        // 诊断：最长单帧 + 各段耗时。
        public long MaxSliceMs, TParse, TWait, TFinish, TPlace;
        public int WaitFrames;
        /// <summary>
        /// Pairs of a placement wrapper and its prototype; Release empties the list but leaves the
        /// objects in the scene.
        /// </summary>
        public readonly List<(GameObject go, GameObject proto)> Instances = new List<(GameObject, GameObject)>();
        /// <summary>
        /// Files this placer has added to _refs; being a set keeps the count at one per placer.
        /// </summary>
        readonly HashSet<string> _used = new HashSet<string>();

        // 模型按文件缓存成「原型」（造一次），每件物件从原型克隆 —— 一模一样的模型只解一次。
        static readonly Dictionary<string, GameObject> _protos = new Dictionary<string, GameObject>();
        /// <summary>
        /// Created once, kept inactive and marked DontDestroyOnLoad, so prototypes stay hidden and
        /// survive scene loads.
        /// </summary>
        static GameObject _protoRoot;

        // ---- 背景解码 ----
        // 解码是 CPU 活，丢到后台做；迭代器只在主线程上取结果、建原型、摆克隆。
        // _pending 在跨图之间留着。
        static readonly Dictionary<string, Task<PreparedModel>> _pending = new Dictionary<string, Task<PreparedModel>>();

        // 同一时刻最多几个解码在路上。
        public static int Ahead = 2;

        // ---- 模型原型的驻留 ----
        // 做法：按文件记「还有几张图在用」。换图时 Release 把这张图用到的文件减一；减到 0 的文件进
        // 「闲置池」，池里超时或超额的才真正 Destroy。

        /// <summary>现在真实持有着几个原型。</summary>
        public static int LiveCount => _protos.Count;
        /// <summary>闲置池里在等的文件数（诊断用）。</summary>
        public static int IdleCount => _idleSince.Count;

        /// <summary>
        /// How many placers currently use each file; a missing key means zero.
        /// </summary>
        static readonly Dictionary<string, int> _refs = new Dictionary<string, int>();
        /// <summary>
        /// When each file entered the idle pool. Use removes a file from here and Release adds it
        /// only after its count is removed, so a file is never in both dictionaries.
        /// </summary>
        static readonly Dictionary<string, float> _idleSince = new Dictionary<string, float>();

        // 闲置池上限 + 超时。
        public static int IdleKeep = Application.isMobilePlatform ? 60 : 300;
        public static float IdleSeconds = Application.isMobilePlatform ? 45 : 120;
        // 闲置不到这么久的不参与释放。
        const float MinIdle = 5f;

        /// <summary>
        /// Increments a file's count the first time this placer uses it, and pulls the file out of
        /// the idle pool so Trim cannot destroy it.
        /// </summary>
        static void Use(MapPlacer m, string file)
        {
            if (!m._used.Add(file)) return;              // 本图重复引用不重复计：换图 Release 每张图只减一次
            _refs.TryGetValue(file, out int n);
            _refs[file] = n + 1;
            _idleSince.Remove(file);
        }

        /// <summary>引用归零的文件进闲置池；还有引用的不放。</summary>
        static void MarkIdle(string file)
        {
            // Keeps an existing idle timestamp, so prototype-only builds never make an idle file
            // look younger.
            if (_refs.TryGetValue(file, out int n) && n > 0) return;
            if (!_idleSince.ContainsKey(file)) _idleSince[file] = Time.realtimeSinceStartup;
        }

        /// <summary>换图时调：归还这张图的文件引用，引用归零的文件挂进闲置池（真销毁在 Trim）。</summary>
        public static void Release(MapPlacer m)
        {
            if (m == null) return;
            float now = Time.realtimeSinceStartup;
            foreach (string file in m._used)
            {
                if (!_refs.TryGetValue(file, out int n)) continue;
                n -= 1;
                // Example: a count of 2 drops to 1 and stays; a count of 1 is removed and the file
                // turns idle from now.
                if (n > 0) { _refs[file] = n; continue; }
                _refs.Remove(file);
                _idleSince[file] = now;
            }
            m._used.Clear();
            m.Instances.Clear();     // 这里只切断引用
        }

        // 闲置池超额/超时才真释放，每次至多 maxPerCall 个，最久没用的先。
        static readonly List<KeyValuePair<string, float>> _trimTmp = new List<KeyValuePair<string, float>>();

        /// <summary>
        /// Returns how many idle files it evicted. Candidates have been idle at least MinIdle
        /// seconds and have no decode pending; they are handled oldest first, at most maxPerCall
        /// per call.
        /// </summary>
        public static int Trim(int maxPerCall = 4)
        {
            if (_idleSince.Count == 0) return 0;
            float now = Time.realtimeSinceStartup;

            _trimTmp.Clear();
            foreach (var kv in _idleSince)
                if (now - kv.Value >= MinIdle && !_pending.ContainsKey(kv.Key))
                    _trimTmp.Add(kv);
            if (_trimTmp.Count == 0) return 0;
            // 最久没用的先死
            _trimTmp.Sort((a, b) => a.Value.CompareTo(b.Value));

            // Example: with IdleKeep 300 and 304 idle files, the four oldest candidates go even if
            // younger than IdleSeconds; after that, only files past the timeout go. Files too
            // young to be candidates still count toward the overflow.
            int overflow = _idleSince.Count - IdleKeep;
            int n = 0;
            foreach (var kv in _trimTmp)
            {
                if (n >= maxPerCall) break;
                // 超额时池里最老的也该释放，时间没到也轮到它。
                // 只有「时间没到且没超额」才停手。
                if (overflow <= 0 && (now - kv.Value) < IdleSeconds) break;

                string file = kv.Key;
                _idleSince.Remove(file);

                // An idle file without a prototype only loses its idle entry.
                if (_protos.TryGetValue(file, out GameObject proto))
                {
                    _protos.Remove(file);
                    StaticLod.Forget(proto);   // 销毁前先从 StaticLod 摘掉
                    ModelPrep.Release(proto);
                }
                overflow--;
                n++;
                Evicted++;
            }
            return n;
        }

        /// <summary>
        /// Running total of idle entries dropped by Trim.
        /// </summary>
        public static long Evicted;

        // 整张图一把过，不中途让路。
        public static MapPlacer Load(string clientData, string block, float focusX = float.NaN, float focusY = float.NaN)
        {
            // Returns null only when the layout is missing; otherwise it returns the placer even
            // if errors occurred.
            if (!File.Exists(Path.Combine(clientData, "Maps", block + ".json"))) return null;
            var m = new MapPlacer();
            // float.MaxValue：永远不中途让路 → 整张图在这一次调用里摆完。
            IEnumerator it = BuildSteps(clientData, block, m, float.MaxValue, false, null, focusX, focusY);
            while (it.MoveNext()) { }
            return m;
        }

        // 读 json 时就按离焦点（没给就用图块中心）的距离排好，近的先摆。
        static List<(object it, double d)> ReadOrdered(string path, string block, float focusX, float focusY)
        {
            // A missing or non-object layout yields an empty list.
            var objs = MiniJson.A(MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>, "objects")
                       ?? new List<object>();
            if (float.IsNaN(focusX) || float.IsNaN(focusY))
            {
                var bp = block.Split('_');
                // Example: block "22_19" gives focusX (22-20)*32768+16384 = 81920 and focusY
                // (19-18)*32768+16384 = 49152; a part that is not an integer gives 0.
                focusX = bp.Length > 0 && int.TryParse(bp[0], out int bx) ? (bx - 20) * 32768f + 16384f : 0;
                focusY = bp.Length > 1 && int.TryParse(bp[1], out int by) ? (by - 18) * 32768f + 16384f : 0;
            }

            var keyed = new List<(object it, double d)>(objs.Count);
            foreach (object it in objs)
            {
                var d = it as Dictionary<string, object>;
                var l2 = d != null ? MiniJson.A(d, "l2") : null;
                // Entries without "l2" get double.MaxValue, whose square is infinity, so they sort
                // last.
                double dx = (l2 != null && l2.Count > 0 ? F(l2[0]) - focusX : double.MaxValue);
                double dy = (l2 != null && l2.Count > 1 ? F(l2[1]) - focusY : double.MaxValue);
                keyed.Add((it, dx * dx + dy * dy));
            }
            // List.Sort is not stable, so entries at equal distance may come in any order.
            keyed.Sort((a, b) => a.d.CompareTo(b.d));
            return keyed;
        }

        // 按图块读摆件表，逐件从原型克隆摆上；budgetMs 是每帧的时间预算，超了就让出一帧
        // （float.MaxValue = 一口气摆完，清单也在当前线程读）。protosOnly 只把原型建好、不摆克隆。
        public static IEnumerator BuildSteps(string clientData, string block, MapPlacer m,
            float budgetMs, bool protosOnly, Light sun, float focusX = float.NaN, float focusY = float.NaN)
        {
            var path = Path.Combine(clientData, "Maps", block + ".json");
            if (!File.Exists(path)) yield break;

            var sw = Stopwatch.StartNew();
            List<(object it, double d)> ordered;
            // The unlimited budget marks the Load path, which reads on the calling thread.
            if (budgetMs == float.MaxValue)
                ordered = ReadOrdered(path, block, focusX, focusY);
            else
            {
                // json 解析放后台（不碰 Unity）
                Task<List<(object it, double d)>> prepT = Task.Run(() => ReadOrdered(path, block, focusX, focusY));
                while (!prepT.IsCompleted) yield return null;
                // On a read failure nothing is created, not even Root.
                if (prepT.IsFaulted) { m.Errors.Add($"读取地图清单失败：{prepT.Exception?.GetBaseException().Message}"); yield break; }
                ordered = prepT.Result;
            }
            m.TParse = sw.ElapsedMilliseconds; sw.Restart();

            // Prototype-only builds never create Root, and they never reach the code that uses it.
            if (!protosOnly) m.Root = new GameObject("地图摆放 " + block);

            if (_protoRoot == null)
            {
                _protoRoot = new GameObject("地图原型（共用，不显示）");
                _protoRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_protoRoot);
            }
            var sw0 = Stopwatch.StartNew();

            var files = new List<string>();
            var want = new HashSet<string>();
            // 已缓存的文件不进后台 —— 跨图切换时省掉重解码。
            foreach (var (it, _) in ordered)
            {
                string f = MiniJson.S((Dictionary<string, object>)it, "file");
                // Lists distinct uncached files in distance order, so the nearest models are
                // decoded first.
                if (!string.IsNullOrEmpty(f) && want.Add(f) && !_protos.ContainsKey(f)) files.Add(f);
            }
            int next = 0;

            // 补满解码流水线：同时在路上的解码最多 Ahead 个。
            void Kick()
            {
                // Counts unfinished jobs from every placer, so Ahead caps decodes across all of
                // them.
                int live = 0;
                foreach (var job in _pending.Values) if (!job.IsCompleted) live++;
                while (next < files.Count && live < Ahead)
                {
                    string f = files[next++];
                    if (_protos.ContainsKey(f) || _pending.ContainsKey(f)) continue;
                    _pending[f] = ModelPrep.PrepareAsync(clientData, f);
                    live++;
                }
            }
            Kick();

            foreach (var (it, _) in ordered)
            {
                var d = (Dictionary<string, object>)it;
                string file = MiniJson.S(d, "file");
                GameObject proto = null;

                // A file needed now always gets a job, even past the Ahead limit.
                if (!string.IsNullOrEmpty(file) && !_protos.ContainsKey(file))
                {
                    if (!_pending.TryGetValue(file, out Task<PreparedModel> job))
                    {
                        job = ModelPrep.PrepareAsync(clientData, file);
                        _pending[file] = job;
                    }
                    sw0.Restart();
                    // 解码还没好就让出这一帧
                    while (!job.IsCompleted)
                    {
                        Kick();
                        // sw holds the time since the last yield, so this records the slice that
                        // is just ending.
                        m.MaxSliceMs = Math.Max(m.MaxSliceMs, sw.ElapsedMilliseconds);
                        m.WaitFrames++;
                        yield return null;
                        sw.Restart();
                    }
                    m.TWait += sw0.ElapsedMilliseconds; sw0.Restart();
                    _pending.Remove(file);
                    // Another placer sharing these tables may have built this prototype while this
                    // one was waiting.
                    if (!_protos.ContainsKey(file)) FinishProto(file, job, m);
                    m.TFinish += sw0.ElapsedMilliseconds;
                }
                Kick();
                // A null file looks up "", so proto stays null and the entry counts as Failed.
                _protos.TryGetValue(file ?? "", out proto);

                if (!string.IsNullOrEmpty(file) && _protos.ContainsKey(file))
                {
                    // Prototype-only builds take no reference; their files go straight to the idle
                    // pool, so Trim can reclaim them unless a map later uses them.
                    if (protosOnly) MarkIdle(file);
                    else            Use(m, file);   // 只摆克隆的才算引用
                }

                sw0.Restart();
                if (!protosOnly)
                {
                    if (proto == null) m.Failed++;
                    else
                    {
                        var l2    = MiniJson.A(d, "l2");
                        var rot   = MiniJson.A(d, "rot");
                        var scale = MiniJson.A(d, "scale");

                        // The wrapper carries the placement transform and the clone sits at
                        // identity under it; Instances stores the wrapper.
                        var root = new GameObject(proto.name);
                        root.transform.SetParent(m.Root.transform, false);
                        if (l2 != null)    root.transform.localPosition = WorldCoords.ToUnity(F(l2[0]), F(l2[1]), F(l2[2]));
                        if (rot != null)   root.transform.localRotation = new Quaternion(F(rot[0]), F(rot[1]), F(rot[2]), F(rot[3]));
                        if (scale != null) root.transform.localScale    = new Vector3(F(scale[0]), F(scale[1]), F(scale[2]));

                        var go = UnityEngine.Object.Instantiate(proto, root.transform);
                        go.transform.localPosition = Vector3.zero;
                        go.transform.localRotation = Quaternion.identity;
                        go.transform.localScale    = Vector3.one;

                        StaticLod.StartStreaming(go);
                        root.SetActive(true);

                        m.Placed++;
                        m.Instances.Add((root, proto));
                    }
                }
                m.TPlace += sw0.ElapsedMilliseconds;

                // The budget is checked after each object, so one object can push a slice over
                // budgetMs.
                if (sw.ElapsedMilliseconds >= budgetMs)
                {
                    m.MaxSliceMs = Math.Max(m.MaxSliceMs, sw.ElapsedMilliseconds);
                    yield return null;
                    sw.Restart();
                }
            }

            m.MaxSliceMs = Math.Max(m.MaxSliceMs, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Stores null for the file on any failure, so later entries count as Failed without
        /// decoding it again.
        /// </summary>
        static void FinishProto(string file, Task<PreparedModel> job, MapPlacer m)
        {
            GameObject proto = null;
            if (job.IsFaulted)
                m.Errors.Add(file + "：" + job.Exception?.GetBaseException().Message);
            else
            {
                var pm = job.Result;
                if (pm.Error != null) m.Errors.Add(pm.Error);
                else
                {
                    try
                    {
                        proto = ModelPrep.Finish(pm);
                        // Prototypes hang under the inactive shared root, which hides them.
                        proto.transform.SetParent(_protoRoot.transform, false);
                        if (file.Contains("/_BSP/")) PushBack(proto);
                        m.Prototypes++;
                    }
                    catch (Exception e)
                    {
                        m.Errors.Add(file + "：" + e.Message);
                    }
                }
            }
            _protos[file] = proto;   // 失败也记下（null），不再重解。
        }

        /// <summary>
        /// Only double values convert; any other value reads as 0.
        /// </summary>
        static float F(object o) => o is double d ? (float)d : 0f;

        // 地形：材质支持深度偏移的就打开，往后推一点。
        public static void PushBack(GameObject proto)
        {
            foreach (var r in proto.GetComponentsInChildren<Renderer>(true))
                foreach (var mat in r.sharedMaterials)
                    if (mat != null && mat.HasProperty("_ZOffF"))
                    {
                        mat.SetFloat("_ZOffF", 1);
                        mat.SetFloat("_ZOffU", 1);
                    }
        }
    }
}
