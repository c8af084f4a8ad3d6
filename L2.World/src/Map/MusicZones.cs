/*
 * Plays background music according to which box-shaped volume the player stands in. AddBlock reads
 * one map block's volumes from JSON into _blocks, and RemoveBlock drops them again. Twice a
 * second, Update picks the smallest volume that holds the player and restarts the PlayZone
 * coroutine whenever that choice changes. PlayZone loads each ogg on first use and caches it. It
 * crossfades between the two AudioSources made in Awake and steps through the volume's files in
 * table order. Update and PlayZone share _cur, _idx and _track, so Update resets _idx before it
 * starts each new coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using L2.Data.Common;
using L2.World.Coords;
using UnityEngine;
using UnityEngine.Networking;

namespace L2.World.Map {
    /// <summary>
    /// 背景音乐：按玩家站在哪个区域起哪段曲子。数据里写着每块地图的音乐区，
    /// 区里有若干首曲子（ogg）。
    ///
    /// 音乐区是有体积的长方体，挑玩家所在区里最小的那个（村镇夹在大平原里时才对）。
    /// 同一时刻只占一个区：玩家走进新区就把音乐换过去，退到外面就淡出后停。
    ///
    /// 一个区里多首歌时按表里的固定顺序轮着放（不随机）。
    /// </summary>
    public sealed class MusicZones : MonoBehaviour {
        public string ClientData;
        /// <summary>
        /// Until this is set, Update does nothing and no zone is ever chosen.
        /// </summary>
        public Func<Vector3> PlayerPos;
        public float Volume = 0.35f;
        public readonly List<string> Missing = new List<string>();  // 没找到 ogg 的文件

        private sealed class Zone {
            public int Id;
            public string Name;
            public Vector3 Min, Max;
            public float Size;
            public List<string> Files = new List<string>();
        }
        /// <summary>
        /// Keyed by block name, so a block is loaded at most once and can be removed as a unit.
        /// </summary>
        private readonly Dictionary<string, List<Zone>> _blocks = new Dictionary<string, List<Zone>>();
        /// <summary>
        /// Also stores null for files that failed, so a later visit skips the load and moves
        /// straight on to the next track.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        private AudioSource _a, _b;               // 两路声源，切区时交叉淡入淡出
        private bool _muted;
        private Zone _cur;
        private int _idx;                         // 当前区里放到了第几首（取模循环）
        private string _track = "";
        /// <summary>
        /// Time of the next zone check; Update uses it to run at most every 0.5 s.
        /// </summary>
        private float _next;
        private Coroutine _play;

        /// <summary>
        /// Status text for display: the zone name, its id and the current file name.
        /// </summary>
        public string Now => _cur == null ? "（不在音乐区）" : $"{_cur.Name}（{_cur.Id}）{_track}";
        /// <summary>
        /// Total number of volumes across all loaded blocks.
        /// </summary>
        public int Zones { get { int n = 0; foreach (var v in _blocks.Values) n += v.Count; return n; } }

        public bool Muted {
            get => _muted;
            // Guarded because the sources exist only after Awake; setting this earlier keeps only
            // the flag.
            set { _muted = value; if (_a != null) { _a.mute = value; _b.mute = value; } }
        }

        void Awake() {
            _a = gameObject.AddComponent<AudioSource>();
            _b = gameObject.AddComponent<AudioSource>();
            foreach (var s in new[] { _a, _b }) {
                s.playOnAwake = false;
                s.spatialBlend = 0f;               // 背景，不要 3D 衰减
                s.loop = false;
                s.volume = 0f;
            }
        }

        /// <summary>
        /// Returns the number of volumes read, or 0 when the file is absent or the block is already
        /// loaded.
        /// </summary>
        public int AddBlock(string block) {
            string path = Path.Combine(ClientData, "Maps", block + "-music.json");
            // A block that is already loaded is not re-read, so call RemoveBlock first to reload
            // it.
            if (!File.Exists(path) || _blocks.ContainsKey(block)) return 0;
            var doc = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
            var list = new List<Zone>();
            foreach (Dictionary<string, object> v in MiniJson.A(doc, "volumes")) {
                var min = MiniJson.A(v, "min");
                var max = MiniJson.A(v, "max");
                // Numbers come from the parser as double; F turns anything else into 0, so a
                // malformed coordinate becomes 0 instead of throwing.
                var z = new Zone { Id = (int)F(v["id"]), Name = MiniJson.S(v, "name"),
                    Min = new Vector3(F(min[0]), F(min[1]), F(min[2])),
                    Max = new Vector3(F(max[0]), F(max[1]), F(max[2])) };
                Vector3 sp = z.Max - z.Min;
                // 水平面积就够用了（这些区都是铺在地面、高度只是给个范围）
                z.Size = sp.x * sp.y;
                foreach (object f in MiniJson.A(v, "files")) z.Files.Add((string)f);
                list.Add(z);
            }
            _blocks[block] = list;
            return list.Count;
        }

        public void RemoveBlock(string block) { _blocks.Remove(block); }

        /// <summary>
        /// Example: 1500.0 (double) gives 1500f, while a string or null gives 0f.
        /// </summary>
        private static float F(object o) => o is double d ? (float)d : 0f;

        void Update() {
            // The volumes are tested in the integer world coordinates that WorldCoords.FromUnity
            // produces, not in Unity units.
            if (PlayerPos == null || Time.time < _next) return;
            _next = Time.time + 0.5f;
            WorldCoords.FromUnity(PlayerPos(), out int x, out int y, out int z);
            Zone zone = null;
            foreach (var zs in _blocks.Values) foreach (Zone v in zs) {
                // 高度留宽一点：卡着区上下沿进出会反复切
                if (x < v.Min.x || x > v.Max.x || y < v.Min.y || y > v.Max.y) continue;
                // The z axis gets 200 units of slack below the box and 400 above it, so small
                // height changes at the edges do not switch the zone.
                if (z < v.Min.z - 200 || z > v.Max.z + 400) continue;
                // On equal Size the volume found first is kept. Example: a town of size 4e6 inside
                // a plain of size 1e8 wins, because 4e6 < 1e8.
                if (zone == null || v.Size < zone.Size) zone = v;
            }
            // Standing still in one zone leaves the running coroutine alone, so the track keeps
            // playing.
            if (zone == _cur) return;
            // A new zone always starts from its first file; zone null means the player has left
            // every volume and the music only fades out.
            _cur = zone; _idx = 0;
            if (_play != null) StopCoroutine(_play);
            _play = StartCoroutine(PlayZone(zone));
        }

        /// <summary>交叉淡入淡出：新声源的音量爬到 Volume，旧声源压到 0 后停掉。
        /// zone 为 null 时只淡出到停。某首曲子载不到就试区里下一首，
        /// 一首都没有就纯静音，不硬放旧曲子顶替。</summary>
        IEnumerator PlayZone(Zone z) {
            // Counts how many files in a row have failed to load; once every file in the zone has
            // failed, the loop stops instead of spinning forever.
            int fails = 0;
            while (true) {
                AudioClip clip = null;
                if (z != null && z.Files.Count > 0) {
                    // The modulo wraps around. Example: with 3 files, _idx 0,1,2,3 picks files
                    // 0,1,2,0.
                    string f = z.Files[_idx % z.Files.Count];
                    _idx++;
                    _track = f;
                    if (!_clips.TryGetValue(f, out clip)) {
                        string ogg = Path.Combine(ClientData, "music", f + ".ogg");
                        if (File.Exists(ogg)) {
                            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + ogg.Replace('\\', '/'), AudioType.OGGVORBIS)) {
                                yield return req.SendWebRequest();
                                if (req.result == UnityWebRequest.Result.Success)
                                    clip = DownloadHandlerAudioClip.GetContent(req);
                                else Debug.LogWarning($"[背景音乐] {f} 读不了：{req.error}");
                            }
                        }
                        // 找不到或读不了 ogg——记下来，换下一首
                        if (clip == null && !Missing.Contains(f)) Missing.Add(f);
                        // Both successful and failed loads are cached here; see _clips.
                        _clips[f] = clip;
                    }
                } else _track = "";

                // After the swap, _b holds whatever was playing before and _a takes the new clip,
                // so the fade below always runs from _b to _a.
                var t = _a; _a = _b; _b = t;                 // _a 是新声源
                if (clip != null) { _a.clip = clip; _a.volume = 0f; _a.Play(); }
                // Steps by frame time for about 2 s. With k going from 0 to 1, the new source
                // rises to Volume * k. Mathf.Min lets the old source only fall, from wherever it
                // already stood.
                for (float d = 0; d < 2f; d += Time.deltaTime) {   // 约 2 秒淡出淡入
                    float k = d / 2f;
                    if (clip != null) _a.volume = Volume * k;
                    else _a.volume = Mathf.Min(_a.volume, Volume * (1 - k));
                    _b.volume = Mathf.Min(_b.volume, Volume * (1 - k));
                    yield return null;
                }
                _b.Stop(); _b.volume = 0f;
                if (clip == null) {
                    _a.Stop(); _a.volume = 0f;
                    // With no zone, or after every file has failed (fails reaches Files.Count, or
                    // 0 for an empty list), the coroutine ends and stays silent.
                    if (z == null || ++fails >= z.Files.Count) break;
                    continue;                                  // 区里试下一首
                }
                fails = 0;
                _a.volume = Volume;
                Debug.Log($"[背景音乐] 播放 {z.Name}（{z.Id}）：{_track}");
                // 放到结尾就接着放同区的下一首
                while (_a.isPlaying && _a.time < clip.length - 2f) yield return null;
                clip = null;
            }
        }
    }
}
