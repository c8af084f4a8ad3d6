/*
 * Keeps a local content directory in step with a pack manifest served by one of several mirrors.
 * Create gathers mirror URLs from settings, a bundled resource and a saved mirror list. Run works
 * as a Unity coroutine: it picks the first mirror whose manifest parses and marks packs whose
 * recorded SHA-256 matches as done. It then downloads base packs with retries, sets Ready, and
 * works through the remaining packs in a sorted queue. Want, BlockReady and related calls move
 * packs into an urgent list, which can interrupt a background download between frames. FetchFrom
 * resumes partial files, verifies and unzips on a worker thread, then saves the record of finished
 * packs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using L2.Data.Common;
using UnityEngine;
using UnityEngine.Networking;

using System.Text.RegularExpressions;
namespace L2.Boot
{
    /// <summary>
    /// 把资料从资料伺服器拉回本机，分两段：
    ///   先下「基本」包，这一段下完才放行进游戏；
    ///   其余包在背景按优先顺序下，玩家现在要的档可以插队（急包）。
    /// 清单在伺服器的 `manifest.json`。
    /// </summary>
    public sealed class ContentUpdater
    {
        /// <summary>
        /// 资料流程的状态——前后台都读这个。
        /// </summary>
        public enum Phase { Off, Checking, Base, Ready, Failed }
        public Phase State = Phase.Off;
        /// <summary>
        /// Byte totals count only packs still to fetch. BaseDone and RestDone grow by a whole
        /// pack's Size once that pack is finished; the pack in flight is reported separately
        /// through CurrentBytes.
        /// </summary>
        public long BaseTotal, BaseDone;
        public long RestTotal, RestDone;
        public int BasePacks, RestPacks;
        /// <summary>
        /// Second-phase packs not yet finished or given up on. Run decrements it after each success
        /// or failure, so Background turns false once every remaining pack has had its turn.
        /// </summary>
        public int RestLeft;
        /// <summary>清单里写的伺服器主机。</summary>
        public string ServerHost;
        /// <summary>清单里写的伺服器 port。</summary>
        public int ServerPort;
        /// <summary>
        /// Mirror base URLs, each ending in "/". Order matters: background fetches start at the
        /// last entry.
        /// </summary>
        readonly string[] _urls;
        /// <summary>
        /// Index into _urls of the mirror whose manifest won the race. Base and urgent fetches
        /// start here.
        /// </summary>
        int _pick = 0;
        readonly string _dir, _stateFile, _tmp;
        /// <summary>
        /// Bytes of the pack in flight, including bytes already on disk from an earlier partial
        /// download. It is set to the pack's Size during verification and back to 0 afterwards.
        /// </summary>
        long _cur;
        /// 最近一次起的 Updater，给大厅监视器显示用
        public static ContentUpdater Active;

        /// <summary>
        /// Pack the second phase is fetching right now, null between fetches. UrgentLeftBytes uses
        /// it to subtract the in-flight bytes.
        /// </summary>
        Pack _now;
        /// 排进急队的包总大小（单位和包的 Size 一样是压缩后字节）
        public long UrgentTotalBytes;
        /// <summary>
        /// Push reads these two during a single Want call: whether to insert at the head, and the
        /// next head slot to fill.
        /// </summary>
        bool _front;
        int _frontAt;
        /// <summary>
        /// True while the current fetch is a background one that an urgent pack may interrupt. The
        /// base phase always fetches with it false.
        /// </summary>
        bool _bg = false;
        /// <summary>
        /// Set by FetchFrom when it aborts a background download for an urgent pack. Fetch stops
        /// trying other mirrors when it sees this, and Run clears it.
        /// </summary>
        bool _yielded;
        /// <summary>资料已可用，但背景还有包没下完。</summary>
        public bool Background { get { return State == Phase.Ready && RestLeft > 0; } }

        /// <summary>现在选定的镜像。</summary>
        string _url { get { return _urls[_pick]; } }
        /// <summary>现在在用的镜像。</summary>
        public string Mirror { get { return _url; } }

        /// <summary>一包下完后通知，参数是这包里的档名。</summary>
        public event System.Action<List<string>> Arrived;

        /// <summary>
        /// Last failure message, written by the fetch steps and by Fail. It is cleared only when
        /// Run starts.
        /// </summary>
        public string Error = "";

        /// <summary>
        /// Maps each pack name to the SHA-256 last verified and unpacked. LoadState reads this map
        /// and SaveState writes it.
        /// </summary>
        readonly Dictionary<string, string> _have = new Dictionary<string, string>();
        /// <summary>
        /// Maps each normalised manifest path, ignoring case, to its pack. If two packs list the
        /// same path, the later pack wins.
        /// </summary>
        readonly Dictionary<string, Pack> _byFile = new Dictionary<string, Pack>(StringComparer.OrdinalIgnoreCase);
        /// <summary>玩家这次要的包（排在最前），下完一个删一个；空了就回常规顺序</summary>
        readonly List<Pack> _urgent = new List<Pack>();
        /// <summary>按常规顺序排的其余包</summary>
        List<Pack> _rest = new List<Pack>();
        /// <summary>这次没下成的包——不再在前面等它</summary>
        readonly HashSet<Pack> _failed = new HashSet<Pack>();

        ContentUpdater(List<string> urls, string dir)
        {
            // Trailing slashes are added so names like "manifest.json" and "packs/x" can be
            // appended directly.
            _urls = urls.ConvertAll(u => u.EndsWith("/") ? u : u + "/").ToArray();
            _dir = dir;
            _stateFile = Path.Combine(dir, ".资料版本.json");
            // Example: for a content dir of /x/data the temp dir is /x/下载暂存. If the dir has no
            // parent, the temp dir falls back to the dir itself.
            _tmp = Path.Combine(Path.GetDirectoryName(dir) ?? dir, "下载暂存");   // 暂存放在资料目录的上一层
        }

        /// <summary>决定要不要、从哪下；null = 不下（没设定资料来源）。</summary>
        public static ContentUpdater Create()
        {
            var urls = new List<string>();
            var over = TestSettings.Read();
            string v;
            // The settings key content holds a comma-separated mirror list; blank entries are
            // dropped.
            if (over != null && over.TryGetValue("content", out v) && !string.IsNullOrWhiteSpace(v))
                foreach (var s in v.Split(','))
                    if (s.Trim().Length > 0) urls.Add(s.Trim());
            if (urls.Count == 0 && over != null)
                return null;   // 有设定档但没指定内容，维持「关闭」
            if (urls.Count == 0)
            {
                // Otherwise the URLs come one per line from the bundled 资料来源 text asset, skipping
                // blank lines and # lines.
                var res = Resources.Load<TextAsset>("资料来源");
                if (res != null)
                    foreach (var line in res.text.Split('\n'))
                    {
                        var s = line.Trim();
                        if (s.Length > 0 && !s.StartsWith("#")) urls.Add(s);
                    }
            }
            if (urls.Count == 0)
                return null;

            // 本机镜像清单（上次从伺服器取回的 mirrors.txt）插在最前。
            try
            {
                // This is the file Run writes after a successful manifest fetch, since both use
                // the client data directory.
                var path = Path.Combine(TestSettings.ClientData, ".镜像.txt");
                if (File.Exists(path))
                {
                    var extra = new List<string>();
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var s = line.Trim();
                        if (s.Length == 0 || s.StartsWith("#")) continue;
                        // Only http lines are kept. Exact duplicates of configured or earlier
                        // saved URLs are skipped.
                        if (!s.StartsWith("http")) continue;
                        if (urls.Contains(s) || extra.Contains(s)) continue;
                        extra.Add(s);
                    }
                    // Saved mirrors end up ahead of the configured ones, in file order.
                    urls.InsertRange(0, extra);
                }
            }
            catch (Exception e)
            {
                // A read failure only drops the saved list; the configured URLs are still
                // returned.
                UnityEngine.Debug.LogWarning("[资料] 读本机镜像清单失败：" + e.Message);
            }
            // Active is replaced on every Create that returns an updater.
            return Active = new ContentUpdater(urls, TestSettings.ClientData);
        }

        public long CurrentBytes { get { return _cur; } }
        /// <summary>还没下的急包总剩余，大厅监视器用它算速度和剩多久</summary>
        public long UrgentLeftBytes
        {
            get
            {
                // Example: two urgent packs of 100 and 50 bytes, with the 100 one in flight at 30
                // bytes, give 150 - 30 = 120. Packs that failed this run still count because they
                // are not Done.
                long a = 0;
                foreach (var p in _urgent)
                    if (!p.Done) a += p.Size;
                if (_now != null && _urgent.Contains(_now)) a -= _cur;   // 正在下的那包只算剩下的
                return Math.Max(0, a);
            }
        }
        /// <summary>急包都下完了（或已确认这次下不成）。</summary>
        public bool UrgentSettled
        {
            get
            {
                // Packs given up on in this run count as settled, so a caller waiting on this will
                // not wait for them.
                foreach (var p in _urgent)
                    if (!p.Done && !_failed.Contains(p)) return false;
                return true;
            }
        }

        /// 这档在清单里且还没下完——开档时用来决定要不要先等。
        /// 档名对不上清单 = 不归这头管 = false，别卡住启动
        public bool Missing(string rel)
        {
            // Null or unknown paths return false, so callers never wait on files the manifest does
            // not supply.
            if (rel == null) return false;
            Pack p;
            return _byFile.TryGetValue(Norm(rel), out p) && !p.Done;
        }

        /// 这档是不是清单里的货。
        public bool Knows(string rel)
        {
            return rel != null && _byFile.ContainsKey(Norm(rel));
        }

        /// prefix 底下是否还有档没到位。
        public bool MissingUnder(string prefix)
        {
            // Pass a trailing "/" to mean a directory. Without it, "Maps/a" would also match
            // "Maps/ab.json".
            prefix = Norm(prefix);
            foreach (var kv in _byFile)
                if (!kv.Value.Done && kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// 清单里是否有 prefix 开头的档。
        public bool KnowsUnder(string prefix)
        {
            prefix = Norm(prefix);
            foreach (var kv in _byFile)
                if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// 让这些档排到前面先下；回传排进急队的包数。
        /// front=true：这些档的包插在急队最前头。
        /// front=false：接在急队末尾。
        public int Want(IEnumerable<string> rels) { return Want(rels, false); }
        public int Want(IEnumerable<string> rels, bool front)
        {
            // Head-insertion state is reset on every call, so only packs named in this call keep
            // their relative order at the head.
            _front = front;
            _frontAt = 0;
            int n = 0;
            foreach (var rel in rels)
            {
                if (string.IsNullOrEmpty(rel)) continue;
                var key = Norm(rel);
                // 给目录：底下还没下完的档都要
                if (key.EndsWith("/"))
                {
                    foreach (var kv in _byFile)
                        if (!kv.Value.Done && kv.Key.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                            n += Push(kv.Value);
                    continue;
                }
                Pack p;
                // Done and unknown files are ignored. The count includes every Push, so a pack
                // reached through several of its files is counted more than once.
                if (_byFile.TryGetValue(key, out p) && !p.Done) n += Push(p);
            }
            return n;
        }

        /// 把这包排进急队——front=true 插在这次已插的后头，保持相对顺序；
        /// front=false 接在末尾
        int Push(Pack p)
        {
            if (p.Done) return 0;
            // Example: with _urgent [A,B,C], Want([C,D], true) moves C from index 2 to 0, giving
            // [C,A,B] and _frontAt 1. D is new and is inserted at 1, giving [C,D,A,B]. With front
            // false, C stays where it is and D is appended. UrgentTotalBytes grows only for packs
            // not yet queued.
            int at = _urgent.IndexOf(p);
            if (at < 0)
            {
                UrgentTotalBytes += p.Size;
                if (_front) _urgent.Insert(_frontAt++, p);
                else _urgent.Add(p);
            }
            else if (_front && at > _frontAt)
            {
                _urgent.RemoveAt(at);
                _urgent.Insert(_frontAt++, p);
            }
            else if (_front && at == _frontAt) _frontAt++;  // 已在最前，保持相对顺序
            return 1;
        }

        static string Norm(string rel)
        {
            // Example: "\\Maps\\a.json" becomes "Maps/a.json". Case is kept; lookups rely on
            // _byFile's case-insensitive comparer.
            return rel.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>铺开一格地图要的档：地形目录、地图档、地理档，以及地图档里引用的其他档。</summary>
        public List<string> BlockFiles(string n)
        {
            // Entries ending in "/" are treated as directories by BlockReady and Want.
            var more = new List<string> { "Terrain/" + n + "/", "MAPS/" + n + ".json", "Maps/" + n + ".json", "geodata/" + n + ".l2j" };
            // 地图档里引用的档，本机有地图档时才读得出来
            string[] refs;
            // The cache is filled only when references were read, or, as an empty array, when
            // neither map spelling is in the manifest. Otherwise the map file is read again on a
            // later call.
            if (!_blockRefs.TryGetValue(n, out refs))
            {
                refs = null;
                foreach (var p in new[] { "MAPS/" + n + ".json", "Maps/" + n + ".json" })
                {
                    if (Missing(p)) { refs = null; break; }   // 还没下来就无从得知，下回再读
                    var full = Path.Combine(_dir, p);
                    // A spelling that is not on disk is skipped in favour of the other one.
                    if (!File.Exists(full)) continue;
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // FileRef captures the quoted value after each "file" key. Backslashes
                        // become slashes, and duplicates collapse in the case-insensitive set.
                        foreach (Match m in FileRef.Matches(File.ReadAllText(full)))
                            seen.Add(m.Groups[1].Value.Replace('\\', '/'));
                    }
                    catch { }
                    // If reading the file throws, refs ends up as an empty array and is cached
                    // that way.
                    refs = new string[seen.Count]; seen.CopyTo(refs);
                    break;
                }
                if (refs != null || (!Knows("MAPS/" + n + ".json") && !Knows("Maps/" + n + ".json")))
                    _blockRefs[n] = refs ?? new string[0];
            }
            if (refs != null) more.AddRange(refs);
            return more;
        }

        /// <summary>这块地图要的档都齐了吗？
        /// 没齐就把它们排进急队并回「否」。</summary>
        public bool BlockReady(string n)
        {
            // On the first missing entry, the whole list is queued at the back of the urgent list.
            // Want skips the parts already done.
            var more = BlockFiles(n);
            foreach (var p in more)
            {
                bool lack = p.EndsWith("/") ? MissingUnder(p) : Missing(p);
                if (lack) { Want(more); return false; }
            }
            return true;
        }

        /// <summary>常规下载的优先顺序：索引和表格最前，发型/时装其次，再来是地形和地图、NPC、怪物、
        /// 装备、静态模型、声音、音乐、地理，其余最后。一包取其中最优先的档。</summary>
        static int OrderOf(string[] files)
        {
            // Starts at 99, so a pack with no files sorts after every named category.
            int best = 99;
            foreach (var f in files)
            {
                // The top folder is lower-cased, so Terrain and terrain rank alike.
                var top = f.Split('/')[0].ToLowerInvariant();
                // Example: a pack holding Sounds/a.ogg and npcs/b.json scores 7 and 3, so its
                // Order is 3. The 索引 and .tsv test looks at the whole path, not just the top
                // folder.
                int o = f.Contains("索引") || f.EndsWith(".tsv") ? 0
                      : top == "armor" && (f.Contains("-发型") || f.Contains("-时装")) ? 1
                      : top == "terrain" || top == "maps" ? 2
                      : top == "npcs" ? 3
                      : top == "monsters" ? 4
                      : top == "armor" ? 5
                      : top == "staticmeshes" ? 6
                      : top == "sounds" ? 7
                      : top == "music" ? 8
                      : top == "geodata" ? 9
                      : 10;
                if (o < best) best = o;
            }
            return best;
        }
        /// <summary>
        /// One zip listed in the manifest. Size is the compressed byte count that FetchFrom
        /// compares with a partial file. Order is set only for second-phase packs, and Done is
        /// recomputed from _have on every Run.
        /// </summary>
        sealed class Pack
        {
            public string Name, Sha;
            public long Size;
            public bool Base;
            public string[] Files;
            public int Order;
            public bool Done;
        }

        /// <summary>
        /// Group 1 captures the text between the quotes after a "file" key.
        /// </summary>
        static readonly Regex FileRef = new Regex("\"file\"\\s*:\\s*\"([^\"]+)\"");
        /// <summary>地图档里引用的其他档名，按地图 id 记下</summary>
        readonly Dictionary<string, string[]> _blockRefs = new Dictionary<string, string[]>();


        /// <summary>
        /// Driven as a Unity coroutine; yield return null waits one frame.
        /// </summary>
        public IEnumerator Run()
        {
            State = Phase.Checking; Error = "";
            BaseTotal = BaseDone = RestTotal = RestDone = 0; BasePacks = RestPacks = RestLeft = 0; _cur = 0;
            Directory.CreateDirectory(_dir);
            Directory.CreateDirectory(_tmp);
            LoadState();

            // 挑镜像：同时向所有镜像要清单，哪个先给出能读的清单就用哪个。
            List<Pack> packs = null;
            string err = "";
            var reqs = new UnityWebRequest[_urls.Length];
            var ops = new UnityWebRequestAsyncOperation[_urls.Length];
            // Every mirror is asked for its manifest at once. The t parameter carries the current
            // tick count, so the URL differs on each run.
            long stamp = DateTime.UtcNow.Ticks;
            for (int i = 0; i < _urls.Length; i++)
            {
                reqs[i] = UnityWebRequest.Get(_urls[i] + "manifest.json?t=" + stamp);
                reqs[i].timeout = 30;
                ops[i] = reqs[i].SendWebRequest();
            }
            bool[] dead = new bool[_urls.Length]; int left = _urls.Length;
            // Polled once per frame. A finished request is marked dead whatever its outcome, and
            // the first one that parses wins, ending the scan in the same pass.
            while (packs == null && left > 0)
            {
                for (int i = 0; i < _urls.Length && packs == null; i++)
                {
                    if (dead[i] || !ops[i].isDone) continue;
                    dead[i] = true; left--;
                    if (reqs[i].result != UnityWebRequest.Result.Success)
                    { err = reqs[i].error; Debug.LogWarning("[资料] 镜像 " + _urls[i] + " 连不上：" + reqs[i].error); continue; }
                    try { packs = ParseManifest(reqs[i].downloadHandler.text); _pick = i; }
                    catch (Exception e) { err = e.Message; Debug.LogWarning("[资料] 镜像 " + _urls[i] + " 清单读不了：" + e.Message); }
                }
                if (packs == null && left > 0) yield return null;
            }
            // Requests still running are aborted, and every request is disposed, including the
            // winner whose text is already parsed.
            foreach (var rq in reqs) { try { if (!rq.isDone) rq.Abort(); rq.Dispose(); } catch { } }
            if (packs == null)
            {
                _pick = 0;
                Fail("连不上资料伺服器（" + err + "）");
                yield break;
            }
            // 向选中的镜像取镜像清单，存到本机供下次启动用。没有也不是错。
            using (var rq = UnityWebRequest.Get(_url + "mirrors.txt?t=" + stamp))
            {
                rq.timeout = 8;
                yield return rq.SendWebRequest();
                // Only http lines are kept, each with a trailing slash added. Create reads this
                // file at the next start and places these URLs ahead of the configured ones.
                if (rq.result == UnityWebRequest.Result.Success && rq.responseCode == 200)
                    try
                    {
                        var lst = new List<string>();
                        foreach (var line in rq.downloadHandler.text.Split('\n'))
                        {
                            var s = line.Trim();
                            if (!s.StartsWith("http")) continue;
                            lst.Add(s.EndsWith("/") ? s : s + "/");
                        }
                        // An empty list leaves any earlier saved file untouched.
                        if (lst.Count > 0) File.WriteAllLines(Path.Combine(_dir, ".镜像.txt"), lst);
                    }
                    catch (Exception e) { Debug.LogWarning("[资料] 存镜像清单失败：" + e.Message); }
            }
            Debug.Log("[资料] 用镜像 " + _url + "（最快回应）；背景下载先走 " + _urls[_urls.Length - 1]);

            var todo = new List<Pack>();
            // The queues and the file index are rebuilt from this manifest, so urgent entries
            // queued before this point are discarded.
            _byFile.Clear(); _urgent.Clear(); UrgentTotalBytes = 0;
            foreach (var p in packs)
            {
                // A pack counts as done only when the recorded hash equals the manifest's exactly.
                // A changed hash means the pack is fetched again.
                p.Done = _have.TryGetValue(p.Name, out var sha) && sha == p.Sha;
                if (!p.Done) todo.Add(p);
                foreach (var f in p.Files) _byFile[Norm(f)] = p;
            }
            // 先算要下的大小再公布，外围才好算速度和剩多久
            foreach (var p in todo)
            {
                if (p.Base) { BasePacks++; BaseTotal += p.Size; }
                else { RestPacks++; RestTotal += p.Size; }
            }
            RestLeft = RestPacks;
            Debug.Log("[资料] 清单 " + packs.Count + " 包；要下基本 " + BasePacks + " 包 " + BaseTotal / 1048576 + "MB、其他 " + RestPacks + " 包 " + RestTotal / 1048576 + "MB");

            // 阶段一：下“基本”那几包，这一段完事才放行进游戏。
            State = Phase.Base;
            foreach (var p in todo)
            {
                if (!p.Base) continue;
                bool ok = false;
                // Up to three rounds, with a 2 s real-time wait after each failed one. Each round
                // already tries every mirror, so with 3 mirrors a base pack gets up to 9 attempts.
                for (int tries = 0; tries < 3 && !ok; tries++)
                {
                    yield return Fetch(p, r => ok = r, false);
                    if (!ok) yield return new WaitForSecondsRealtime(2);
                }
                // A base pack that still fails stops Run in the Failed state, before Ready is ever
                // set.
                if (!ok) { Fail("下载失败：" + Error); yield break; }
                p.Done = true; BaseDone += p.Size; _cur = 0;
            }

            // 阶段二：其余的包在背景按优先顺序下，急包可插队。
            State = Phase.Ready;
            _rest = new List<Pack>();
            foreach (var p in todo)
            {
                if (p.Base) continue;
                p.Order = OrderOf(p.Files);
                _rest.Add(p);
            }
            // Ordered by OrderOf rank alone; packs of equal rank compare as equal.
            _rest.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : 0);
            _failed.Clear();
            // skipped and _failed are the same set, so UrgentSettled and UrgentWaiting see this
            // loop's failures.
            var skipped = _failed;
            while (true)
            {
                bool ok = false;
                // 先挑急包里第一个还没下、这次也没失败的；没有就照常规顺序挑。
                Pack next = null;
                // The urgent list is rescanned each iteration, so packs queued by Want during a
                // download are picked next.
                foreach (var p in _urgent)
                    if (!p.Done && !skipped.Contains(p)) { next = p; break; }
                if (next == null)
                    foreach (var p in _rest)
                        if (!p.Done && !skipped.Contains(p)) { next = p; break; }
                if (next == null) break;
                _now = next;
                _bg = !_urgent.Contains(next);            // 不是急包就算背景下载，急包来了要让路
                yield return Fetch(next, r => ok = r, _bg);
                _bg = false;
                _now = null;
                // A pack that gave way keeps its partial temp file and is not counted. It stays in
                // _rest and is picked again once urgent packs are done.
                if (!ok && _yielded) { _yielded = false; _cur = 0; continue; } // 让路给急包，进度没丢
                if (ok)
                {
                    next.Done = true;
                    try { Arrived?.Invoke(new List<string>(next.Files)); } catch (Exception e) { Debug.LogWarning("[资料] 下完通知出错：" + e); }
                }
                else
                {
                    Debug.LogWarning("[资料] " + next.Name + " 这次没下成：" + Error);
                    skipped.Add(next);   // 别在前面等它，下次开游戏再补
                    yield return new WaitForSecondsRealtime(2);
                }
                // Failed packs also advance RestDone and RestLeft, so progress reaches its total
                // even when packs are skipped.
                RestDone += next.Size; _cur = 0; RestLeft--;
                if (UrgentLeftBytes == 0) { _urgent.Clear(); UrgentTotalBytes = 0; }  // 下完了不留预估，进度条才能归零
            }
            Debug.Log(skipped.Count == 0 ? "[资料] 全部下完" : ("[资料] 下完，" + skipped.Count + " 包没下成（下次开游戏再补）"));
        }

        /// 急队里还有没下完、这次也没失败的包
        bool UrgentWaiting()
        {
            // FetchFrom calls this every frame during a background download to decide whether to
            // give way.
            foreach (var p in _urgent)
                if (!p.Done && !_failed.Contains(p)) return true;
            return false;
        }

        IEnumerator Fetch(Pack p, Action<bool> done, bool background = false)
        {
            bool ok = false;
            // 急包从选中的最快镜像开始；背景下载从清单最后一个镜像开始，依次换下一个。
            int start = background ? _urls.Length - 1 : _pick;
            for (int k = 0; k < _urls.Length && !ok; k++)
            {
                int i = (start + k) % _urls.Length;
                yield return FetchFrom(_urls[i], p, r => ok = r);
                if (_yielded) break;  // 被急包截走了，不换镜像
                if (!ok && k + 1 < _urls.Length)
                    Debug.LogWarning("[资料] " + p.Name + " 在 " + _urls[i] + " 没下成（" + Error + "），换下一个镜像");
            }
            // done is called once, after the last mirror tried or after giving way.
            done(ok);
        }

        IEnumerator FetchFrom(string baseUrl, Pack p, Action<bool> done)
        {
            // The temp file is named after the pack and survives network failures and aborts,
            // which lets a later attempt resume.
            var tmp = Path.Combine(_tmp, p.Name);
            // Rejects pack names whose full path resolves outside the temp directory.
            if (!InTmp(tmp)) { Error = p.Name + "：包名不在暂存目录内"; done(false); yield break; }
            // Three cases: a file longer than Size is discarded and fetched anew; a shorter one is
            // resumed with a Range request and appended to; one of exactly Size skips the download
            // and goes straight to verification.
            long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            if (have > p.Size) { File.Delete(tmp); have = 0; }
            if (have < p.Size)
            {
                using (var rq = new UnityWebRequest(baseUrl + "packs/" + p.Name, "GET"))
                {
                    // removeFileOnAbort false keeps the partial bytes when a background download
                    // gives way.
                    rq.downloadHandler = new DownloadHandlerFile(tmp, have > 0) { removeFileOnAbort = false };
                    if (have > 0) rq.SetRequestHeader("Range", "bytes=" + have + "-");
                    var op = rq.SendWebRequest();
                    while (!op.isDone)
                    {
                        _cur = have + (long)rq.downloadedBytes;   // 下到一半的量也算进外围进度条
                        // Only background fetches check for urgent work, once per frame. The abort
                        // leaves the partial file for the next attempt.
                        if (_bg && UrgentWaiting()) { rq.Abort(); _yielded = true; Error = p.Name + "：让路"; done(false); yield break; }
                        yield return null;
                    }
                    if (rq.result != UnityWebRequest.Result.Success)
                    { Error = p.Name + "：" + rq.error; done(false); yield break; }
                    // A 200 reply to a Range request means the whole file was sent and appended
                    // after the old bytes. The file is deleted and the attempt fails, so the next
                    // attempt starts from zero.
                    if (have > 0 && rq.responseCode == 200)
                    { Error = p.Name + "：续传不被接受，重下"; File.Delete(tmp); done(false); yield break; }
                }
            }
            _cur = p.Size;
            // Hashing and unzipping run on a thread-pool task that the coroutine polls each frame.
            var t = System.Threading.Tasks.Task.Run(() => VerifyAndExtract(tmp, p));
            while (!t.IsCompleted) yield return null;
            if (t.IsFaulted || !t.Result)
            {
                // A thrown exception reports its message; a false result means the hash did not
                // match.
                Error = p.Name + "：" + (t.Exception?.InnerException?.Message ?? "内容核对不符");
                try { File.Delete(tmp); } catch { }
                done(false);
                yield break;
            }
            // The record is saved after every pack, so packs finished before an interruption stay
            // done.
            _have[p.Name] = p.Sha;
            SaveState();
            try { File.Delete(tmp); } catch { }
            done(true);
        }

        /// 这路径是否落在暂存目录底下
        bool InTmp(string path)
        {
            // The root gets a trailing separator so a sibling such as 下载暂存2 fails the prefix test.
            // The comparison is ordinal, so case must match.
            var root = Path.GetFullPath(_tmp).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs on a worker thread. It returns false only on a hash mismatch; other problems throw.
        /// </summary>
        bool VerifyAndExtract(string tmp, Pack p)
        {
            string sha;
            using (var fs = File.OpenRead(tmp))
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            if (sha != p.Sha) return false;
            using (var fs = File.OpenRead(tmp))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                foreach (var e in zip.Entries)
                {
                    if (string.IsNullOrEmpty(e.Name)) continue; // 目录项
                    var rel = e.FullName.Replace('\\', '/');
                    if (rel.Contains("..") || Path.IsPathRooted(rel)) continue;           // 不放目录外
                    var path = Path.Combine(_dir, rel);
                    // The file is written at whatever path ContentHooks.Disk returns for the
                    // joined path.
                    path = L2.Data.Common.ContentHooks.Disk(_dir, path);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Each entry is written to a side file and then moved over the target, so
                        // an interrupted copy leaves the old file under its real name.
                        var outTmp = path + ".下载中";
                        using (var src = e.Open())
                        using (var dst = File.Create(outTmp)) src.CopyTo(dst);
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(outTmp, path);
                    }
                    catch (Exception ex)
                    {
                        // 报告档和贴图档写不进去就略过，不让整包失败
                        if (rel.EndsWith("报告.json") || rel.Contains("-贴图/")) { Debug.LogWarning("[资料] 略过 " + rel + "：" + ex.Message); continue; }
                        // Any other entry failure faults the task, so FetchFrom deletes the temp
                        // file and fails the pack. Entries already written stay on disk.
                        throw;
                    }
                }
            return true;
        }

        /// <summary>
        /// Throws on a non-object root or on a pack missing name, sha256 or size; Run catches this
        /// and treats that mirror as failed. Non-object pack entries are skipped and non-string
        /// file names are dropped. base is true only for a JSON true.
        /// </summary>
        List<Pack> ParseManifest(string text)
        {
            var root = MiniJson.Parse(text) as Dictionary<string, object>;
            if (root == null) throw new Exception("不是 JSON");
            object sv;
            if (root.TryGetValue("server", out sv) && sv is Dictionary<string, object> sd)
            {
                // Server host and port are optional and are set as a side effect of parsing.
                ServerHost = sd.TryGetValue("host", out var h) ? h as string : null;
                if (sd.TryGetValue("port", out var po)) ServerPort = Convert.ToInt32(po);
            }
            var list = new List<Pack>();
            foreach (var o in MiniJson.A(root, "packs"))
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var files = new List<string>();
                if (d.TryGetValue("files", out var f) && f is List<object> fl)
                    foreach (var x in fl) if (x is string s) files.Add(s);
                object bs;
                bool bb = d.TryGetValue("base", out bs) && bs is bool b && b;
                list.Add(new Pack { Name = (string)d["name"], Sha = (string)d["sha256"], Size = Convert.ToInt64(d["size"]), Base = bb, Files = files.ToArray() });
            }
            return list;
        }

        void LoadState()
        {
            // Expects a flat object of pack name to hash, ignoring non-string values. An
            // unreadable file leaves _have empty, so every pack counts as not done.
            _have.Clear();
            if (!File.Exists(_stateFile)) return;   // 没这档就当没下过
            try
            {
                var st = MiniJson.Parse(File.ReadAllText(_stateFile)) as Dictionary<string, object>;
                if (st == null) return;
                foreach (var kv in st) if (kv.Value is string sh) _have[kv.Key] = sh;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[资料] .资料版本.json 读不了，全部重新核对：" + e.Message);
            }
        }

        void SaveState()
        {
            // Writes the same flat object LoadState reads, first to a .tmp file, then swaps it in
            // place of the real file.
            var sb = new System.Text.StringBuilder("{");
            bool first = true;
            foreach (var kv in _have) { if (!first) sb.Append(','); first = false; sb.Append('"').Append(kv.Key).Append("\":\"").Append(kv.Value).Append('"'); }
            sb.Append('}');
            File.WriteAllText(_stateFile + ".tmp", sb.ToString());
            if (File.Exists(_stateFile)) File.Delete(_stateFile);
            File.Move(_stateFile + ".tmp", _stateFile);
        }

        void Fail(string why)
        {
            // Error and the Failed state are set together, so anyone who sees State Failed finds
            // the reason in Error.
            Error = why;
            State = Phase.Failed;
            Debug.LogWarning("[资料] " + why);
        }
    }
}
