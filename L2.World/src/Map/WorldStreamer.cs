/*
 * Streams square terrain blocks in and out around the camera. Every half second, Update unloads
 * blocks past fog end plus UnloadMargin and lays open-sea water on nearby cells that have no data.
 * When idle, it then starts at most one job: a prioritized block, the nearest missing block within
 * fog end plus LoadMargin, or a background warm-up of the nearest unwarmed one. Jobs are
 * coroutines started through Run, which records their name and kind so Prioritize can stop them;
 * _busy keeps jobs one at a time, and _loadingName marks the block being built. A finished load is
 * registered in Loaded, gets seam meshes built with each loaded neighbour, and raises OnLoaded;
 * Unload reverses all of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using L2.World.Coords;
using L2.World.Render;
using UnityEngine;
using UnityEngine.Profiling;
using L2.Data.Common;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace L2.World.Map
{
    /// <summary>
    /// 配信员：看镜头跑到哪一块，该载的载、该卸的卸。
    /// 一块包含地形、摆放、静态远景和块之间的接缝；原版没有档案、但邻格有海的空格铺一片外海。
    /// 载入和预热都照每帧的预算（BudgetMs）分帧，每帧之间 yield return null；
    /// 所有 GameObject/Mesh/Material 的建立和销毁都在主执行绪。
    /// </summary>
    public sealed class WorldStreamer : MonoBehaviour
    {
        /// <summary>
        /// Root folder for every loader; Exists looks for Terrain/&lt;name&gt;/terrain.json or
        /// Maps/&lt;name&gt;.json under it.
        /// </summary>
        public string ClientData;
        public Camera Cam;
        public Light Sun;
        /// <summary>
        /// Longest single-frame slice of the latest LoadSteps run, taken as the maximum over the
        /// terrain loop, the placer and the LOD setup.
        /// </summary>
        public long LastSliceMs;
        /// <summary>
        /// True while a LoadSteps or WarmSteps coroutine runs, and Update starts no new job while
        /// it is set; it is cleared when they finish or when Prioritize stops them.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Name of the block LoadSteps is building; Update never unloads it, and LoadAsync polls it
        /// to learn when the build has ended.
        /// </summary>
        private string _loadingName;
        private bool _under;
        /// <summary>
        /// Time.time of the next scan in Update; setting it to zero forces a scan on the very next
        /// frame.
        /// </summary>
        private float _next;
        private int _priorityX;
        private int _priorityY;
        private bool _hasPriority;
        /// <summary>
        /// The running coroutine and its name and kind, set by Run; _jobBlock and _jobPlacer are
        /// filled by LoadSteps only when _jobName matches, so Prioritize can tear down a half-built
        /// block.
        /// </summary>
        private Coroutine _job;
        private bool _jobWarm;
        private string _jobName;
        private Block _jobBlock;
        private MapPlacer _jobPlacer;
        public readonly List<string> Log = new List<string>();
        private readonly Dictionary<string, GameObject> _seams = new Dictionary<string, GameObject>();
        /// <summary>
        /// Negative Exists results; once a name is here its files are never checked again.
        /// </summary>
        private readonly HashSet<string> _missing = new HashSet<string>();
        /// <summary>
        /// Open-sea water objects keyed by block name; OpenSea drops entries that have become null
        /// or distant.
        /// </summary>
        private readonly Dictionary<string, GameObject> _openSea = new Dictionary<string, GameObject>();
        /// <summary>目前有没有在分帧载入（载入中不再开下一块）</summary>
        public bool Busy { get { return _busy; } }
        /// <summary>地下（Z&lt;0）要开洞：地形的所有 Renderer 一起关，地上再打开。</summary>
        public void SetUnderground(bool u)
        {
            // Skips only when both the flag and the loaded count match the last call, so blocks
            // loaded since then get switched on a later call.
            if (u == _under && _underCnt == Loaded.Count) { return; }
            _under = u;
            _underCnt = Loaded.Count;
            foreach (Block b in Loaded.Values)
            {
                if (b.Terrain == null || b.Terrain.Root == null) { continue; }
                // Includes inactive children, so renderers under a terrain root that is not yet
                // activated are switched too.
                foreach (Renderer r in b.Terrain.Root.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = !u;
                }
            }
        }
        /// <summary>地图 UI 选中一块：下一张网先给它</summary>
        public void Prioritize(int bx, int by)
        {
            // Zeroing _next makes the next Update scan at once instead of waiting for the
            // half-second tick.
            _priorityX = bx; _priorityY = by; _hasPriority = true; _next = 0f;
            string n = Name(bx, by);
            //载入中点传送：停下当前这一块，先载目标（不然要等整块载完才跳得到）
            if (_busy && _job != null && (_jobName != n || _jobWarm))
            {
                StopCoroutine(_job); _job = null;
                string was = _jobWarm ? "预热" : "载入";
                // Only a load leaves partial state behind; a stopped warm-up never adds to Loaded
                // and never reaches _warm, so Update may warm it again later.
                if (!_jobWarm && _jobBlock != null)
                {
                    Block jb = _jobBlock;
                    jb.Terrain?.Dispose();
                    if (jb.Lod != null) { Destroy(jb.Lod); }
                    if (_jobPlacer?.Root != null) { StartCoroutine(DestroySlowly(_jobPlacer.Root)); }
                    MapPlacer.Release(_jobPlacer);
                    // Removes the entry only if it is still this partial block, because the
                    // terrain callback in LoadSteps may already have registered it.
                    if (Loaded.TryGetValue(jb.Name, out Block q) && q == jb) { Loaded.Remove(jb.Name); }
                }
                string m = "传送：停下" + was + " " + _jobName + "，先载 " + n;
                Log.Add(m); Debug.Log("[地图块] " + m);
                _jobBlock = null; _jobPlacer = null; _jobName = null;
                // Clearing these lets the next Update, or the LoadAsync caller, start the target
                // straight away.
                _loadingName = null; _busy = false;
            }
        }
        public string JobText { get { return _busy ? (_jobWarm ? "预热 " : "载入 ") + (_jobName ?? _loadingName ?? "?") : "空闲"; } }
        /// <summary>
        /// Name and kind are stored before StartCoroutine, whose first step runs at once, so
        /// LoadSteps already sees _jobName equal to its block and hands back its block and placer.
        /// </summary>
        private void Run(IEnumerator r, string n, bool warm) { _jobName = n; _jobWarm = warm; _job = StartCoroutine(r); }
        /// <summary>
        /// For example, (21, 18) gives "21_18"; this string keys Loaded, _warm, _missing, _openSea
        /// and the seam keys.
        /// </summary>
        public static string Name(int bx, int by) { return bx.ToString() + "_" + by.ToString(); }
        /// <summary>
        /// Both margins are added to the fog end distance; with the defaults a block loads within
        /// fog end + 5000 but unloads only beyond fog end + 10000, so one between the two
        /// thresholds stays as it is.
        /// </summary>
        public float LoadMargin = 5000f;
        public float UnloadMargin = 10000f;
        /// <summary>
        /// Blocks scanned each way around the camera's block; 1 gives a 3×3 square.
        /// </summary>
        public int Ring = 1;
        public float BudgetMs = 6f;
        /// <summary>
        /// Names already warmed or loaded; Update skips them when choosing a warm-up, and Unload
        /// does not remove them.
        /// </summary>
        private readonly HashSet<string> _warm = new HashSet<string>();
        /// <summary>
        /// One streamed block; Done is set only after terrain, placement and LOD are all finished,
        /// and Ms holds the total load time.
        /// </summary>
        public sealed class Block
        {
            public string Name; public int BX, BY;
            public TerrainBlock Terrain;
            public MapPlacer Placer;
            public StaticLod Lod;
            public long Ms;
            public bool Done;
        }
        public readonly Dictionary<string, Block> Loaded = new Dictionary<string, Block>();
        /// <summary>
        /// Starts at -1 so the first SetUnderground call always applies.
        /// </summary>
        private int _underCnt = -1;
        public string LastLoad = "";
        public long LastLoadMs;
        public System.Action<Block> OnLoaded;           //地形+摆设都就绪才发
        public System.Action<string> OnUnloaded;
        public System.Action<string> OnWarmed;          //背景预热的摆放做完了
        /// <summary>相邻几块里有还没载完的（在雾外距离之内、有档案却还没摆好）</summary>
        public bool NearPending(float l2x, float l2y)
        {
            float fe = DisplayTiers.Current.FogEnd;
            int bx0 = BlockX(l2x), by0 = BlockY(l2y);
            for (int x = bx0 - Ring; x <= bx0 + Ring; x++)
            for (int y = by0 - Ring; y <= by0 + Ring; y++)
            {
                if (!Exists(x, y)) { continue; }
                if (DistTo(x, y, l2x, l2y) >= fe + LoadMargin) { continue; }
                // A block registered early by the terrain callback still counts as pending until
                // Done is set.
                if (!Loaded.TryGetValue(Name(x, y), out Block b) || !b.Done) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Floors, so negatives round down: l2x = -1 gives -1 + 20 = 19, and l2x = 40000 gives 1 +
        /// 20 = 21.
        /// </summary>
        public static int BlockX(float l2x)
        { return Mathf.FloorToInt(l2x / 32768f) + 20; }
        public static int BlockY(float l2y)
        { return Mathf.FloorToInt(l2y / 32768f) + 18; }
        /// <summary>有没有这一块（没载过的先看档案在不在）</summary>
        public bool Exists(int bx, int by)
        {
            string n = Name(bx, by);
            if (_missing.Contains(n)) { return false; }
            // Either file is enough; only misses are cached, so an existing block is checked on
            // disk on every call.
            bool ok = File.Exists(Path.Combine(ClientData, "Terrain", n, "terrain.json"))
                   || File.Exists(Path.Combine(ClientData, "Maps", n + ".json"));
            if (!ok) { _missing.Add(n); }
            return ok;
        }
        /// <summary>这一点的地形高度（那一块没载或没有地形就是 null）</summary>
        public float? HeightAt(float l2x, float l2y)
        {
            // The block is found from the point itself, so a point in an unloaded neighbour
            // returns null even when the camera's block is loaded.
            if (!Loaded.TryGetValue(Name(BlockX(l2x), BlockY(l2y)), out Block b) || b.Terrain == null) { return null; }
            return b.Terrain.HeightAt(l2x, l2y);
        }
        /// <summary>到这一点的水平距离（点在块内为 0）</summary>
        private float DistTo(int bx, int by, float l2x, float l2y)
        {
            // The origin inverts BlockX; on each axis the distance is how far the point lies
            // outside the block's 32768-wide span. For block 21 (x 32768..65536) and x = 70000, dx
            // = 70000 - 65536 = 4464, and any x inside gives 0.
            float ox = (bx - 20) * 32768f, oy = (by - 18) * 32768f;
            float dx = Mathf.Max(ox - l2x, 0, l2x - (ox + 32768f)), dy = Mathf.Max(oy - l2y, 0, l2y - (oy + 32768f));
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>一次做完载入一块（地形、摆放、静态远景，都在主线程）；已经载了就直接回传。
        /// focusX/Y 交给摆放。</summary>
        public Block LoadNow(int bx, int by, float focusX = float.NaN, float focusY = float.NaN)
        {
            string n = Name(bx, by);
            // Returns any registered entry, even one whose Done is still false because LoadSteps
            // is mid-build.
            if (Loaded.TryGetValue(n, out Block ex)) { return ex; }
            Stopwatch sw = Stopwatch.StartNew();
            Block b = new Block { Name = n, BX = bx, BY = by };
            // Terrain and placer are each checked for null below; a block with neither still
            // becomes Done.
            b.Terrain = TerrainBlock.Load(ClientData, n);
            b.Placer = MapPlacer.Load(ClientData, n, focusX, focusY);
            if (b.Placer != null)
            {
                b.Lod = StaticLod.Attach(b.Placer, Cam, Sun);
                foreach (string e in b.Placer.Errors) { Debug.LogWarning("[地图块 " + n + "] " + e); }
            }
            b.Ms = sw.ElapsedMilliseconds;
            b.Done = true;
            Loaded[n] = b;
            // Registered first, because TrySeams finds blocks only through Loaded.
            BuildSeams(b);
            LastLoad = n; LastLoadMs = b.Ms;
            string m = string.Format("载入 {0}（一次做完）：地形{1}、摆放 {2} 个（新原型 {3} 种、失败 {4}），{5} 毫秒",
                n, b.Terrain != null ? "有" : "没有", b.Placer?.Placed ?? 0, b.Placer?.Prototypes ?? 0, b.Placer?.Failed ?? 0, b.Ms);
            // Marked as warmed so Update never schedules a warm-up for it.
            _warm.Add(n);
            Log.Add(m); Debug.Log("[地图块] " + m);
            OnLoaded?.Invoke(b);
            return b;
        }
        /// <summary>分帧载入一整块：地形、摆放、静态远景都照预算摊开。
        /// 地形摆上就发 terrainReady，整块摆好再发 done；已经载好的直接两个都发。</summary>
        public IEnumerator LoadAsync(int bx, int by, float focusX, float focusY,
                                     Action<Block> terrainReady = null, Action<Block> done = null)
        {
            string n = Name(bx, by);
            // A finished block fires both callbacks at once; an unfinished entry falls through and
            // waits like any other load.
            if (Loaded.TryGetValue(n, out Block ex) && ex.Done) { terrainReady?.Invoke(ex); done?.Invoke(ex); yield break; }
            //正在载别的块的话先停下；优先标记清掉，这一块由这里自己载
            Prioritize(bx, by); _hasPriority = false;
            //载入是序列化的：正在载这一块的时候，等它载完
            if (_loadingName == n)
            {
                bool told = false;
                while (_loadingName == n)
                {
                    // The terrain callback registers the block in Loaded, so its first appearance
                    // there means the terrain is ready; terrainReady fires once at that point.
                    if (!told && Loaded.TryGetValue(n, out Block part)) { told = true; terrainReady?.Invoke(part); }
                    yield return null;
                }
                // If the load was stopped, the name is missing from Loaded, and the callbacks
                // receive null.
                Loaded.TryGetValue(n, out Block got);
                if (!told) { terrainReady?.Invoke(got); }
                done?.Invoke(got);
                yield break;
            }
            // Started through Run, so _job is set and Prioritize can stop this load; waits until it
            // finishes or is stopped.
            Run(LoadSteps(bx, by, terrainReady, focusX, focusY), n, false);
            // LoadSteps sets _loadingName on its synchronous first step, so this loop does not end
            // early; terrainReady fires from inside LoadSteps and done fires here, with null if
            // Prioritize stopped the load.
            while (_loadingName == n) { yield return null; }
            Loaded.TryGetValue(n, out Block all);
            done?.Invoke(all);
        }
        public void Unload(string n)
        {
            // Unknown names are ignored, so calling it twice is harmless.
            if (!Loaded.TryGetValue(n, out Block b)) { return; }
            b.Terrain?.Dispose();
            if (b.Lod != null) { Destroy(b.Lod); }
            //地图块物件一千多个：一帧销毁会卡，照预算分帧拆
            if (b.Placer?.Root != null) { StartCoroutine(DestroySlowly(b.Placer.Root)); }
            MapPlacer.Release(b.Placer);
            GeoData.Unload(b.BX, b.BY);   //一起下的地形档一起解除登记
            //牵涉这一块的接缝一起拆
            List<string> gone = new List<string>();
            foreach (var kv in _seams)
            {
                // Each block name sits between bars, as in "X|21_18|22_18|", so searching
                // "|21_18|" finds every seam touching the block without matching "1_18" inside
                // another name.
                if (kv.Key.Contains("|" + n + "|")) { DestroySeam(kv.Value); gone.Add(kv.Key); }
            }
            // Removal waits until after the loop because the dictionary cannot change while it is
            // enumerated.
            foreach (string k in gone) { _seams.Remove(k); }
            Loaded.Remove(n);
            OnUnloaded?.Invoke(n);
            string m = "卸下 " + n;
            Log.Add(m); Debug.Log("[地图块] " + m);
        }
        private void Update()
        {
            // Trimming and the memory log run every frame, before the camera check and the scan
            // throttle.
            MapPlacer.Trim(4);
            if (Time.unscaledTime >= _memLogNext)
            {
                // Uses unscaled time, so a paused game still logs once every 60 seconds.
                _memLogNext = Time.unscaledTime + 60f;
                LogMemory();
            }
            if (Cam == null || Time.time < _next) { return; }
            _next = Time.time + 0.5f;
            int x, y, z;
            WorldCoords.FromUnity(Cam.transform.position, out x, out y, out z);
            int cx = BlockX(x), cy = BlockY(y);
            float fogEnd = DisplayTiers.Current.FogEnd;
            //远了卸（跳过正在载入的那一块）
            List<string> gone = new List<string>();
            foreach (Block b in Loaded.Values)
            {
                // The block under construction is never unloaded, so the coroutine's partial block
                // is not torn down beneath it.
                if (b.Name == _loadingName) { continue; }
                if (DistTo(b.BX, b.BY, x, y) > fogEnd + UnloadMargin) { gone.Add(b.Name); }
            }
            foreach (string g in gone) { Unload(g); }
            OpenSea(cx, cy, x, y, fogEnd);
            // Unloading and open sea still run during a job; only new jobs wait until it is idle.
            if (_busy) { return; }
            //地图 UI 选中的那一块先载
            if (_hasPriority)
            {
                int px = _priorityX, py = _priorityY;
                _hasPriority = false;
                // The priority is consumed even when the block is already loaded or has no files.
                if (!Loaded.ContainsKey(Name(px, py)) && Exists(px, py))
                {
                    Run(LoadSteps(px, py), Name(px, py), false);
                    return;
                }
            }
            //再载附近还缺、在雾外距离之内最近的一块
            float best = float.MaxValue;
            int bx = 0, by = 0;
            for (int dx = -Ring; dx <= Ring; dx++)
                for (int dy = -Ring; dy <= Ring; dy++)
                {
                    int x2 = cx + dx, y2 = cy + dy;
                    if (Loaded.ContainsKey(Name(x2, y2)) || !Exists(x2, y2)) { continue; }
                    float d = DistTo(x2, y2, x, y);
                    // Only existing, unloaded blocks within fog end + LoadMargin qualify; the
                    // camera's own block has distance 0, so it wins whenever it is missing.
                    if (d >= fogEnd + LoadMargin) { continue; }
                    if (d < best) { best = d; bx = x2; by = y2; }
                }
            if (best < float.MaxValue)
            {
                Run(LoadSteps(bx, by), Name(bx, by), false);
                return;
            }
            //附近都载了：在背景预热最近一块还没预热过的（一次一块，照预算分帧）
            best = float.MaxValue;
            for (int dx = -Ring; dx <= Ring; dx++)
                for (int dy = -Ring; dy <= Ring; dy++)
                {
                    int x2 = cx + dx, y2 = cy + dy;
                    string nw = Name(x2, y2);
                    // Unlike loading, warm-up has no fog limit; any existing block in the Ring
                    // square not already loaded or warmed qualifies.
                    if (Loaded.ContainsKey(nw) || _warm.Contains(nw) || !Exists(x2, y2)) { continue; }
                    float d = DistTo(x2, y2, x, y);
                    if (d < best) { best = d; bx = x2; by = y2; }
                }
            if (best < float.MaxValue)
            {
                Run(WarmSteps(bx, by), Name(bx, by), true);
                return;
            }
        }
        /// <summary>原版没有这块但邻格有海的，照搬那张水面（rect 改成这一格自己的）摆上整格</summary>
        private void OpenSea(int cx, int cy, float x, float y, float fogEnd)
        {
            //远了或已被销毁的收掉
            List<string> gone = new List<string>();
            foreach (var kv in _openSea)
            {
                // Keys are Name strings, so splitting on '_' recovers the indices; "-1_3" gives -1
                // and 3.
                string[] p = kv.Key.Split('_'); int bx = int.Parse(p[0]), by = int.Parse(p[1]);
                if (kv.Value == null || DistTo(bx, by, x, y) > fogEnd + UnloadMargin) { gone.Add(kv.Key); }
            }
            foreach (string k in gone)
            {
                // The object may already be destroyed elsewhere, which is why it is checked for
                // null first.
                if (_openSea[k] != null) { Destroy(_openSea[k]); }
                _openSea.Remove(k);
            }
            //镜头附近、在雾外距离之内又没有档案的空格，照邻格的海面铺一片
            for (int bx = cx - Ring; bx <= cx + Ring; bx++)
                for (int by = cy - Ring; by <= cy + Ring; by++)
                {
                    string n = Name(bx, by);
                    // _noSea records cells with no sea in any neighbour, and they are never
                    // retried.
                    if (_openSea.ContainsKey(n) || _noSea.Contains(n)) { continue; }
                    if (Exists(bx, by)) { continue; }
                    if (DistTo(bx, by, x, y) >= fogEnd + LoadMargin) { continue; }
                    Dictionary<string, object> src = null;
                    // The first neighbour with a sea, taken in ox then oy order from -1, supplies
                    // the template; both loops stop once src is set.
                    for (int ox = -1; ox <= 1 && src == null; ox++)
                        for (int oy = -1; oy <= 1 && src == null; oy++)
                        {
                            if (ox == 0 && oy == 0) { continue; }
                            if (!Exists(bx + ox, by + oy)) { continue; }
                            src = SeaOf(bx + ox, by + oy);
                        }
                    if (src == null) { _noSea.Add(n); continue; }  //邻格都没有海：记下，不再找
                    // A shallow copy, so the template cached in _seaTpl keeps its own rect and
                    // brush; only those two keys are replaced.
                    Dictionary<string, object> tpl = new Dictionary<string, object>(src);
                    // The rect spans this cell: cell 21_18 gives [32768, 0, 65536, 32768].
                    float g = (bx - 20) * 32768f;
                    float h = (by - 18) * 32768f;
                    tpl["rect"] = new List<object> { (double)g, (double)h, (double)(g + 32768f), (double)(h + 32768f) };
                    tpl["brush"] = "外海 " + n;
                    GameObject go = new GameObject("外海 " + n);
                    go.transform.SetParent(transform, false);
                    WaterSurface.Build(go.transform, tpl, Path.Combine(ClientData, "Terrain", "_water"));
                    _openSea[n] = go;
                    Debug.Log("[地图] " + n + " 原版没有这块，照隔壁的海面铺一片外海");
                }
        }
        /// <summary>从邻格的 terrain.json 取 z 在 -3780 附近的那张水面（各格的结果都快取，
        /// 找不到的也记下；只读 tpl 不改）</summary>
        private readonly Dictionary<string, Dictionary<string, object>> _seaTpl
            = new Dictionary<string, Dictionary<string, object>>();
        private readonly HashSet<string> _noSea = new HashSet<string>();
        /// <summary>
        /// Results are cached per block, including null for files with no match or failed reads, so
        /// each terrain.json is parsed at most once.
        /// </summary>
        private Dictionary<string, object> SeaOf(int bx, int by)
        {
            string nk = Name(bx, by);
            if (_seaTpl.TryGetValue(nk, out Dictionary<string, object> cache)) { return cache; }
            Dictionary<string, object> val = null;
            try
            {
                string tp = System.IO.Path.Combine(ClientData, "Terrain", nk, "terrain.json");
                if (System.IO.File.Exists(tp))
                {
                    Dictionary<string, object> spec = L2.Data.Common.MiniJson.Parse(System.IO.File.ReadAllText(tp)) as Dictionary<string, object>;
                    List<object> ws = spec != null ? L2.Data.Common.MiniJson.A(spec, "water") : null;
                    if (ws != null)
                    {
                        foreach (object w in ws)
                        {
                            Dictionary<string, object> d = w as Dictionary<string, object>;
                            if (d != null && d.TryGetValue("z", out object z) && z is double)
                            {
                                //只取 z 在 -3780 附近（±300）的那张
                                double zv = (double)z;
                                // Takes the first entry with a numeric z strictly between -4080
                                // and -3480.
                                if (Math.Abs(zv + 3780) < 300) { val = d; break; }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[地图] 读 " + nk + " 海面失败：" + e.Message); }
            _seaTpl[nk] = val;
            return val;
        }
        /// <summary>纯预热：把一块的摆放以预热模式分帧建进快取（不摆出来），
        /// 做完记进 _warm，并预灌那一块的地形档。</summary>
        private IEnumerator WarmSteps(int bx, int by)
        {
            _busy = true;
            string n = Name(bx, by);
            Stopwatch sw = Stopwatch.StartNew();
            // A throwaway placer: it is never stored in a Block and is read only for the log
            // numbers.
            MapPlacer m = new MapPlacer();
            int wx, wy, wz; WorldCoords.FromUnity(Cam.transform.position, out wx, out wy, out wz);
            IEnumerator it = MapPlacer.BuildSteps(ClientData, n, m, BudgetMs, true, Sun, wx, wy);
            // Each builder step gets its own frame; the budget goes to BuildSteps rather than
            // being measured here.
            while (it.MoveNext()) { yield return null; }
            _warm.Add(n);
            GeoData.Preload(bx, by);            //这一块的地形档也先预灌
            OnWarmed?.Invoke(n);
            // Clears the job record so Prioritize no longer sees a job to stop.
            if (_jobName == n) { _job = null; _jobName = null; }
            string ms = string.Format("预热 {0}：新原型 {1} 种，共 {2} 毫秒（分帧，最长一帧 {3} 毫秒）",
                n, m.Prototypes, sw.ElapsedMilliseconds, m.MaxSliceMs);
            Log.Add(ms); Debug.Log("[地图块] " + ms);
            _busy = false;
        }
        /// <summary>分帧载入一块的步骤。地形接缝要等相邻的地形块到齐才建得出来，
        /// 相邻的稍后载的话由较晚完成那块补建。不传 terrainReady 是背景补载</summary>
        private IEnumerator LoadSteps(int bx, int by, Action<Block> terrainReady = null,
                                      float focusX = float.NaN, float focusY = float.NaN)
        {
            _busy = true;
            string n = Name(bx, by);
            // Set on the first step, which runs inside StartCoroutine, so LoadAsync can start
            // polling right after Run.
            _loadingName = n;
            Stopwatch sw = Stopwatch.StartNew();
            Block b = new Block { Name = n, BX = bx, BY = by };
            // Holds only when started through Run under this name, as Update and LoadAsync both
            // do.
            if (_jobName == n) { _jobBlock = b; }
            long maxSlice = 0;
            Stopwatch slice = Stopwatch.StartNew();
            GeoData.Preload(bx, by);            //摆地图块之前先把地形档预灌着
            // NaN is the default for a missing focus, so calls from Update always fall back to the
            // camera.
            if (float.IsNaN(focusX) || float.IsNaN(focusY))  //没给落点：拿镜头现在的位置
            {
                int fx0, fy0, fz0; WorldCoords.FromUnity(Cam.transform.position, out fx0, out fy0, out fz0);
                focusX = fx0; focusY = fy0;
            }
            IEnumerator tl = TerrainBlock.LoadSteps(ClientData, n, t => b.Terrain = t, focusX, focusY, t =>
            {
                b.Terrain = t;
                //地形就绪 = 登场/换图的垫子可以收了（这时摆放还没接上）
                if (Loaded.TryGetValue(n, out Block o) && o != b) { Unload(n); }
                Loaded[n] = b;
                GeoData.Preload(bx, by);        //这块地图块的填色格转头就用
                terrainReady?.Invoke(b);
            });
            slice.Restart();
            // Terrain steps run back to back until the slice reaches BudgetMs, and only then
            // yield; with 6 ms and 2 ms steps, three steps run per frame.
            while (tl.MoveNext()) { if (slice.ElapsedMilliseconds >= BudgetMs) { maxSlice = Math.Max(maxSlice, slice.ElapsedMilliseconds); yield return null; slice.Restart(); } }
            maxSlice = Math.Max(maxSlice, slice.ElapsedMilliseconds);
            // Repeats the registration in case the ready callback never fired.
            if (Loaded.TryGetValue(n, out Block had) && had != b) { Unload(n); }
            Loaded[n] = b;
            long tTerrain = sw.ElapsedMilliseconds;
            int frames0 = Time.frameCount;
            MapPlacer m = new MapPlacer();
            if (_jobName == n) { _jobPlacer = m; }
            int wx, wy, wz; WorldCoords.FromUnity(Cam.transform.position, out wx, out wy, out wz);
            IEnumerator it = MapPlacer.BuildSteps(ClientData, n, m, BudgetMs, false, Sun, wx, wy);
            // The placer budgets its own steps, so each step simply yields.
            while (it.MoveNext()) { yield return null; }
            maxSlice = Math.Max(maxSlice, m.MaxSliceMs);
            // Without a root, Placer stays null and no LOD is attached.
            if (m.Root != null)
            {
                b.Placer = m;
                IEnumerator al = StaticLod.AttachSteps(m, Cam, Sun, BudgetMs, l => b.Lod = l);
                while (al.MoveNext()) { yield return null; }
                if (b.Lod != null) { maxSlice = Math.Max(maxSlice, b.Lod.MaxSliceMs); }
                foreach (string e in m.Errors) { Debug.LogWarning("[地图块 " + n + "] " + e); }
            }
            //地形在摆放都挂好之后才显示
            if (b.Terrain?.Root != null) { b.Terrain.Root.SetActive(true); }
            GeoData.Preload(bx, by);
            b.Ms = sw.ElapsedMilliseconds;
            b.Done = true;
            // Done is set before the seams are built and OnLoaded is raised, so handlers see a
            // complete block.
            Loaded[n] = b;
            BuildSeams(b);
            LastLoad = n; LastLoadMs = b.Ms;
            LastSliceMs = maxSlice;
            string ms = string.Format("载入 {0}（分帧）：地形{1}、摆放 {2} 个（新原型 {3} 种、失败 {4}），",
                n, b.Terrain != null ? "有" : "没有", m.Placed, m.Prototypes, m.Failed)
                + string.Format("共 {0} 毫秒，最长一帧 {1} 毫秒", b.Ms, maxSlice)
                + string.Format("｜地形 {0}、读清单 {1}、等后台 {2}（{3} 帧）、建原型 {4}、摆放 {5}、远近登记 {6}｜摆放阶段 {7} 帧",
                    tTerrain, m.TParse, m.TWait, m.WaitFrames, m.TFinish, m.TPlace,
                    b.Lod != null ? b.Lod.SetupMs : 0, Time.frameCount - frames0);
            Log.Add(ms); Debug.Log("[地图块] " + ms);
            OnLoaded?.Invoke(b);
            // Cleared only after OnLoaded, so a waiting LoadAsync fires done after the handlers
            // have run.
            _loadingName = null;
            if (_jobName == n) { _job = null; _jobBlock = null; _jobPlacer = null; _jobName = null; }
            _busy = false;
            _next = 0f;   //立刻再扫一次还缺的
        }
        private float _memLogNext;
        /// <summary>每隔一段记一笔记忆体用量（停了之后是不是还背着东西，从这儿看）。
        /// 数字同时看「Mono 堆」和「整个行程配置」</summary>
        private void LogMemory()
        {
            if (Application.isEditor) { GC.Collect(); }   //编辑器看不出释放的增幅，别被垃圾混淆视线
            // Shifting by 20 converts bytes to MiB: 3,145,728 >> 20 = 3.
            long mono = Profiler.GetMonoUsedSizeLong() >> 20;
            long all = Profiler.GetTotalAllocatedMemoryLong() >> 20;
            string s = string.Format("记忆体：已配置 {0} MB（Mono {1} MB）｜地图块 {2}｜原型 {3} 种（没人用 {4}，累计删 {5}）｜共用贴图 {6} 张（累计建 {7}、删 {8}）｜人物贴图缓存 命中 {9}、当场解 {10}",
                all, mono, Loaded.Count, MapPlacer.LiveCount, MapPlacer.IdleCount, MapPlacer.Evicted,
                SharedTex.Count, SharedTex.Created, SharedTex.Freed, CharTexCache.Hits, CharTexCache.Misses);
            Log.Add(s); Debug.Log("[地图块] " + s);
        }
        private void DestroySeam(GameObject go)
        {
            if (go == null) { return; }
            MeshFilter f = go.GetComponent<MeshFilter>();
            // Each seam owns its mesh, and destroying the GameObject alone does not free a mesh
            // asset.
            if (f != null && f.sharedMesh != null) { Destroy(f.sharedMesh); }
            Destroy(go);
        }
        private IEnumerator DestroySlowly(GameObject root)
        {
            if (root == null) { yield break; }
            List<GameObject> kids = new List<GameObject>();
            // Children are snapshotted first, so the yields below never leave a live walk over the
            // transform.
            foreach (Transform t in root.transform) { kids.Add(t.gameObject); }
            Stopwatch sw = Stopwatch.StartNew();
            foreach (GameObject g in kids)
            {
                if (g != null) { Destroy(g); }
                // The budget is checked after each Destroy, so a frame may overshoot by one
                // destroy call.
                if (sw.ElapsedMilliseconds >= BudgetMs) { yield return null; sw.Restart(); }
            }
            Destroy(root);   //剩下的空根当场删
        }
        private void BuildSeams(Block b)
        {
            // Visits the 3×3 square, because TrySeams only builds a block's own east, north and
            // corner seams; loading 22_18 builds 21_18's east seam through TrySeams(21, 18).
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    int bx = b.BX + dx, by = b.BY + dy;
                    TrySeams(bx, by);
                }
        }
        /// <summary>接缝只在块之间的格线坐标上：bx 东侧、by 北侧、对角补角。
        /// 缺哪块就跳过那块——那边的块载入时会再补一次（BuildSeams 不分先后都走到）。</summary>
        private void TrySeams(int bx, int by)
        {
            if (!Loaded.TryGetValue(Name(bx, by), out Block a) || a.Terrain == null) { return; }
            Loaded.TryGetValue(Name(bx + 1, by), out Block e);
            Loaded.TryGetValue(Name(bx, by + 1), out Block s);
            Loaded.TryGetValue(Name(bx + 1, by + 1), out Block c);
            TerrainBlock A = a.Terrain;
            // Last vertex index along a side; a Size of 5 gives N = 4 and strips of 4 quads.
            int N = A.Size - 1;
            if (e?.Terrain != null)
            {
                // Pairs A's edge vertex (i, N) with the neighbour's vertex (i, 0); both sides use
                // A's UVs, and the far side takes A's index N + 1, one past its last.
                Seam("X|" + a.Name + "|" + e.Name + "|", A.Mat, N,
                     (i, k) => k == 0 ? (A.Vert(i, N), A.UV(i, N)) : (e.Terrain.Vert(i, 0), A.UV(i, N + 1)), true);
            }
            if (s?.Terrain != null)
            {
                Seam("Y|" + a.Name + "|" + s.Name + "|", A.Mat, N,
                     (i, k) => k == 0 ? (A.Vert(N, i), A.UV(N, i)) : (s.Terrain.Vert(0, i), A.UV(N + 1, i)), false);
            }
            // The corner quad needs all three neighbours, so it appears only once the last of the
            // four blocks is loaded.
            if (e?.Terrain != null && s?.Terrain != null && c?.Terrain != null)
            {
                string key = "C|" + a.Name + "|" + e.Name + "|" + s.Name + "|" + c.Name + "|";
                if (_seams.ContainsKey(key)) { return; }
                Vector3[] v = { A.Vert(N, N), e.Terrain.Vert(N, 0), s.Terrain.Vert(0, N), c.Terrain.Vert(0, 0) };
                Vector2[] u = { A.UV(N, N), A.UV(N, N + 1), A.UV(N + 1, N), A.UV(N + 1, N + 1) };
                // Two triangles, 0-1-2 and 1-3-2, cover the quad between the four corner vertices.
                _seams[key] = MakeMesh(key, A.Mat, v, u, new[] { 0, 1, 2, 1, 3, 2 });
            }
        }
        /// <summary>一格宽的条带：i 从 0..N，每个 i 两侧各取一点，一次建好</summary>
        private void Seam(string key, Material mat, int N, Pick pick, bool alongR)
        {
            // The key check makes this idempotent, so a seam is built once even though TrySeams
            // can reach it from both of its blocks.
            if (_seams.ContainsKey(key)) { return; }
            // Two vertices per step, stored at i*2 + k, with k = 0 on block a's side.
            Vector3[] v = new Vector3[(N + 1) * 2];
            Vector2[] u = new Vector2[(N + 1) * 2];
            for (int i = 0; i <= N; i++)
                for (int k = 0; k < 2; k++)
                {
                    var px = pick(i, k);
                    v[i * 2 + k] = px.Item1; u[i * 2 + k] = px.Item2;
                }
            // N quads of 6 indices each, between consecutive vertex pairs.
            int[] t = new int[N * 6];
            int q = 0;
            for (int i = 0; i < N; i++)
            {
                int p0 = i * 2, p1 = i * 2 + 1, p2 = (i + 1) * 2, p3 = (i + 1) * 2 + 1;
                int a, b2, c2, d2;
                // The two index orders are mirror windings, one for each seam direction.
                if (alongR) { a = p0; b2 = p1; c2 = p2; d2 = p3; }
                else        { a = p0; b2 = p2; c2 = p1; d2 = p3; }
                t[q++] = a; t[q++] = b2; t[q++] = c2;
                t[q++] = b2; t[q++] = d2; t[q++] = c2;
            }
            _seams[key] = MakeMesh(key, mat, v, u, t);
        }
        /// <summary>
        /// Returns the vertex and UV for step i on side k.
        /// </summary>
        private delegate System.ValueTuple<Vector3, Vector2> Pick(int i, int k);
        /// <summary>
        /// Creates a new Mesh for each call, owned by the returned object under this streamer and
        /// freed by DestroySeam; normals come from this mesh alone.
        /// </summary>
        private GameObject MakeMesh(string name, Material mat, Vector3[] v, Vector2[] uv, int[] tris)
        {
            Mesh m = new Mesh { name = "接缝 " + name };
            m.vertices = v; m.uv = uv; m.triangles = tris;
            m.RecalculateNormals(); m.RecalculateBounds();
            GameObject go = new GameObject(m.name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }
    }
}
