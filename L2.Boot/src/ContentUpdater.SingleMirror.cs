/*
 * Downloads zipped content packs listed in a remote manifest into the local data folder, resuming
 * partial downloads, checking each pack's SHA-256 and unpacking it. Create picks the source URL.
 * Run is a coroutine: it loads the saved pack-to-hash map, fetches the manifest, and keeps only
 * the packs whose recorded hash differs. It then fetches base packs with retries, stopping the
 * whole run on any miss, switches to Ready and fetches the remaining packs once each. Fetch
 * downloads into a temp folder, hands verify-and-extract to a worker thread, and only then records
 * the hash and rewrites the state file. The public counters and CurrentBytes are updated as it
 * goes, for callers polling between frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using L2.Data.Common;
using UnityEngine;
using UnityEngine.Networking;

namespace L2.Boot
{
    /// <summary>
    /// 把伺服器上的游戏资料(打成压缩包)下载到本机磁盘: 断点续传, 核对 sha256, 解开。
    /// 分两段:
    ///   A. 基本包 —— 先下完才进游戏
    ///   B. 其余的包 —— 进游戏后在背景继续下, 没下成的下一回接着下
    /// </summary>
    public sealed class ContentUpdater
    {
        /// <summary>
        /// Off until Run starts. Checking while the manifest is fetched, Base while base packs
        /// download, Ready once every base pack is in (the rest may still be downloading), and
        /// Failed is set only through Fail.
        /// </summary>
        public enum Phase { Off, Checking, Base, Ready, Failed }

        public Phase State = Phase.Off;
        /// <summary>
        /// Totals are sums of the manifest's size field over the packs still needed. The Done
        /// values advance by whole packs, and the bytes of the pack in flight are in CurrentBytes.
        /// </summary>
        public long BaseTotal, BaseDone;     // 基本包(非压缩大小)
        public long RestTotal, RestDone;     // 背景那批(非压缩大小)
        public int BasePacks, RestPacks, RestLeft;
        /// <summary>伺服器地址, 读自 manifest.json 的 server 项。</summary>
        public string ServerHost; public int ServerPort;
        /// <summary>
        /// True while the game may already run but non-base packs from this Run are still pending.
        /// </summary>
        public bool Background { get { return State == Phase.Ready && RestLeft > 0; } }
        public string Error = "";

        /// <summary>
        /// The temp folder sits beside the data folder, not inside it, so half-downloaded packs
        /// never land among extracted files.
        /// </summary>
        private readonly string _url, _dir, _stateFile, _tmp;
        /// <summary>
        /// Pack name to the hash of the copy last verified and extracted; persisted by SaveState.
        /// </summary>
        private readonly Dictionary<string, string> _have = new Dictionary<string, string>();
        private long _cur;                     // 这一包已下了多少(非压缩)

        private sealed class Pack
        {
            public string Name; public string Sha; public long Size; public bool Base;
        }

        private ContentUpdater(string url, string dir)
        {
            _url = url.EndsWith("/") ? url : url + "/";
            _dir = dir;
            _stateFile = Path.Combine(dir, ".资料版本.json");
            // If the data folder has no parent, the temp folder falls back to inside it.
            _tmp = Path.Combine(Path.GetDirectoryName(dir) ?? dir, "下载暂存");
        }

        /// <summary>
        /// 下载来源:
        ///   测试设定里有 content 就用它; 有测试设定但没有 content 就不下载。
        ///   没有测试设定时才回落 Resources/资料来源 的第一行有效地址。
        /// </summary>
        public static ContentUpdater Create()
        {
            string url = null;
            Dictionary<string, string> test = TestSettings.Read();
            string v;
            // A non-blank content entry in the test settings wins. When test settings exist
            // without one, downloading is turned off rather than falling back.
            if (test != null && test.TryGetValue("content", out v)
                             && !string.IsNullOrWhiteSpace(v)) url = v.Trim();
            if (url == null && test != null) return null;   // 有测试设定, 但没 content
            if (url == null)
            {
                TextAsset src = Resources.Load<TextAsset>("资料来源");
                if (src != null)
                    foreach (string line in src.text.Split('\n'))
                    {
                        string s = line.Trim();
                        // Blank lines and lines starting with # are skipped, and the first
                        // remaining line is used.
                        if (s.Length == 0 || s.StartsWith("#")) continue;   // 注释行
                        url = s; break;                                     // 取第一行有效的
                    }
            }
            // A null result means the caller should skip content updating.
            if (string.IsNullOrEmpty(url)) return null;
            return new ContentUpdater(url, TestSettings.ClientData);
        }

        #region 大流程

        public IEnumerator Run()
        {
            State = Phase.Checking;
            Error = "";
            // Everything is reset so Run can be started again on the same instance after a
            // failure.
            BaseTotal = BaseDone = RestTotal = RestDone = 0;
            BasePacks = RestPacks = RestLeft = 0; _cur = 0;
            Directory.CreateDirectory(_dir);
            Directory.CreateDirectory(_tmp);
            LoadState();

            // 清单
            List<Pack> manifest = null;
            // The tick-count query string makes each request URL unique, so a cached manifest is
            // not reused.
            using (UnityWebRequest rq = UnityWebRequest.Get(_url + "manifest.json?t=" + DateTime.UtcNow.Ticks))
            {
                rq.timeout = 30;
                yield return rq.SendWebRequest();
                if (rq.result != UnityWebRequest.Result.Success)
                { Fail("连不上资料伺服器（" + rq.error + "）"); yield break; }
                try { manifest = ParseManifest(rq.downloadHandler.text); }
                catch (Exception e) { Fail("资料清单读不了：" + e.Message); yield break; }
            }

            // 算哪些缺
            List<Pack> need = new List<Pack>();
            foreach (Pack p in manifest)
            {
                string sha;
                // A pack is needed if it was never recorded or its recorded hash differs. Entries
                // for packs no longer in the manifest are left in the map.
                if (!_have.TryGetValue(p.Name, out sha) || sha != p.Sha) need.Add(p);
            }
            foreach (Pack p in need)
            {
                if (p.Base) { BasePacks++; BaseTotal += p.Size; }
                else { RestPacks++; RestTotal += p.Size; }
            }
            RestLeft = RestPacks;
            // Integer division by 2^20, so a 3.9 MB total logs as 3.
            Debug.Log(string.Format("[资料] 清单 {0} 包；要下基本 {1} 包 {2}MB、其他 {3} 包 {4}MB",
                manifest.Count, BasePacks, BaseTotal / (1 << 20), RestPacks, RestTotal / (1 << 20)));

            // 第一段: 基本包
            State = Phase.Base;
            foreach (Pack p in need)
            {
                if (!p.Base) continue;
                bool ok = false;
                // 失败有限次重试, 每次隔两秒
                for (int tryN = 0; tryN < 3 && !ok; tryN++)
                {
                    yield return Fetch(p, delegate(bool r) { ok = r; });
                    if (!ok) yield return new WaitForSecondsRealtime(2f);
                }
                if (!ok)
                {
                    // 基本包不齐就不能进游戏
                    Fail("下载失败：" + Error);
                    yield break;
                }
                // Resetting _cur keeps BaseDone plus CurrentBytes from counting the finished pack
                // twice.
                BaseDone += p.Size;
                _cur = 0;
            }
            // Set before the non-base loop, so a caller waiting for Ready can continue while those
            // packs download.
            State = Phase.Ready;

            // 第二段: 其余, 不挡进游戏 —— 这个可失败(下一回接着下)
            foreach (Pack p in need)
            {
                if (p.Base) continue;
                bool ok = false;
                yield return Fetch(p, delegate(bool r) { ok = r; });
                if (!ok) Debug.LogWarning("[资料] " + p.Name + " 这次没下成：" + Error);
                // Advanced even when the pack failed, so RestDone reaches RestTotal. A failed pack
                // stays out of _have and is picked again on the next Run.
                RestDone += p.Size;
                _cur = 0;
                RestLeft--;
            }
            Debug.Log("[资料] 全部下完");
        }

        /// <summary>下一包: 续传 → 核对 sha256 → 解开 → 记版本。</summary>
        private IEnumerator Fetch(Pack p, Action<bool> done)
        {
            string tmp = Path.Combine(_tmp, p.Name);
            // Rejects empty names and names whose combined path escapes the temp folder, such as
            // ones containing "../".
            if (string.IsNullOrEmpty(p.Name) || !IsUnder(_tmp, tmp))
            { Error = p.Name + "：包名不合规"; done(false); yield break; }
            long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            // A temp file longer than the expected size cannot be a prefix of the pack, so it is
            // discarded and the download starts over.
            if (have > p.Size) { File.Delete(tmp); have = 0; }
            // When the temp file already has the full size, the download is skipped and the file
            // goes straight to the hash check. A corrupt one fails the check and is deleted there.
            if (have < p.Size)
            {
                using (UnityWebRequest rq = new UnityWebRequest(_url + "packs/" + p.Name, "GET"))
                {
                    // Append mode when resuming. The partial file is kept on abort so a later
                    // attempt can resume from it.
                    rq.downloadHandler = new DownloadHandlerFile(tmp, have > 0) { removeFileOnAbort = false };
                    if (have > 0) rq.SetRequestHeader("Range", "bytes=" + have + "-");
                    UnityWebRequestAsyncOperation op = rq.SendWebRequest();
                    while (!op.isDone)
                    {
                        // Previously saved bytes plus this request's bytes, read by CurrentBytes
                        // each frame.
                        _cur = have + (long)rq.downloadedBytes;
                        yield return null;
                    }
                    if (rq.result != UnityWebRequest.Result.Success)
                    { Error = p.Name + "：" + rq.error; done(false); yield break; }
                    // 服务器不认 Range(回 200 而不是 206) → 续传废了, 这包重下
                    if (have > 0 && rq.responseCode == 200)
                    { Error = p.Name + "：续传不被接受，重下"; File.Delete(tmp); done(false); yield break; }
                }
            }
            _cur = p.Size;

            // 在背景线程核对并解开, 成功才记到 .资料版本.json
            Task<bool> t = Task.Run(delegate { return VerifyAndExtract(tmp, p); });
            while (!t.IsCompleted) yield return null;
            if (t.IsFaulted || !t.Result)
            {
                // An exception from the task supplies the message; a plain false result means the
                // hash did not match.
                Error = p.Name + "：" + (t.Exception?.InnerException?.Message ?? "内容核对不符");
                try { File.Delete(tmp); } catch { }
                done(false);
                yield break;
            }
            // The hash is recorded only after a successful extract, and the state is saved per
            // pack so an interrupted Run keeps earlier packs.
            _have[p.Name] = p.Sha; SaveState();
            try { File.Delete(tmp); } catch { }
            done(true);
        }

        private bool VerifyAndExtract(string tmp, Pack p)
        {
            string sha;
            using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
            using (FileStream fs = File.OpenRead(tmp))
                sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            // The hash is compared as lowercase hex with an exact, case-sensitive match against
            // the manifest string.
            if (sha != p.Sha) return false;

            using (FileStream fs = File.OpenRead(tmp))
            using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (var e in zip.Entries)
                {
                    // Directory entries have an empty Name; their folders are created from file
                    // paths below.
                    if (string.IsNullOrEmpty(e.Name)) continue;     // 目录项
                    string rel = e.FullName.Replace('\\', '/');
                    // Entries containing ".." anywhere, or resolving outside the data folder, are
                    // skipped silently.
                    if (rel.Contains("..")) continue;               // 不准越出去
                    string dst = Path.Combine(_dir, rel);
                    if (!IsUnder(_dir, dst)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // Each file is written to a side name first and then swapped in, so a failed
                    // copy never truncates the existing file.
                    string t = dst + ".下载中";
                    using (Stream s = e.Open()) using (FileStream o = File.Create(t)) s.CopyTo(o);
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(t, dst);
                }
            }
            return true;
        }

        private static bool IsUnder(string baseDir, string path)
        {
            // The trailing separator stops "/data" from matching "/data2/x". The comparison is
            // ordinal, so differing case counts as outside.
            string b = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(b, StringComparison.Ordinal);
        }

        #endregion

        #region 清单 / 版本档

        private List<Pack> ParseManifest(string text)
        {
            var root = MiniJson.Parse(text) as Dictionary<string, object>;
            // Anything other than a JSON object at the root is reported by Run as an unreadable
            // manifest.
            if (root == null) throw new Exception("不是 JSON");
            object so;
            if (root.TryGetValue("server", out so))
            {
                var s = so as Dictionary<string, object>;
                if (s != null)
                {
                    object h, p;
                    ServerHost = s.TryGetValue("host", out h) ? h as string : null;
                    if (s.TryGetValue("port", out p)) ServerPort = Convert.ToInt32(p);
                }
            }
            var list = new List<Pack>();
            foreach (object o in MiniJson.A(root, "packs"))
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                object b;
                // Only a JSON boolean true marks a base pack; a missing key or any other value
                // means non-base.
                bool baseFlag = m.TryGetValue("base", out b) && (b is bool ? (bool)b : false);
                list.Add(new Pack
                {
                    Name = (string)m["name"],
                    Sha = (string)m["sha256"],
                    Size = Convert.ToInt64(m["size"]),
                    Base = baseFlag,
                });
            }
            return list;
        }

        private void LoadState()
        {
            // Cleared first, so a missing or unreadable file makes every pack count as needed.
            _have.Clear();
            if (!File.Exists(_stateFile)) return;
            try
            {
                var root = MiniJson.Parse(File.ReadAllText(_stateFile)) as Dictionary<string, object>;
                if (root != null)
                    foreach (var kv in root)
                    {
                        string sha = kv.Value as string;
                        if (sha != null) _have[kv.Key] = sha;
                    }
            }
            catch (Exception e) { Debug.LogWarning("[资料] .资料版本.json 读不了，全部重新核对：" + e.Message); }
        }

        private void SaveState()
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in _have)
            {
                if (!first) sb.Append(',');
                first = false;
                // Written as a flat JSON object of name-to-hash strings, the same shape LoadState
                // reads.
                sb.Append('"').Append(kv.Key).Append("\":\"").Append(kv.Value).Append('"');
            }
            sb.Append('}');
            // Written to a .tmp file and then moved over the old one, so a crash mid-write leaves
            // the previous state file intact.
            File.WriteAllText(_stateFile + ".tmp", sb.ToString());
            if (File.Exists(_stateFile)) File.Delete(_stateFile);
            File.Move(_stateFile + ".tmp", _stateFile);
        }

        #endregion

        /// <summary>
        /// Stores the message, marks the run Failed and logs it; Run ends right after each call.
        /// </summary>
        private void Fail(string why) { Error = why; State = Phase.Failed; Debug.LogWarning("[资料] " + why); }
        /// <summary>
        /// Byte progress within the current pack, reset to 0 between packs.
        /// </summary>
        public long CurrentBytes { get { return _cur; } }
    }
}
