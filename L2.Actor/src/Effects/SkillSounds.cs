/*
 * Plays skill sounds for casts raised by the session. Init reads a tab-separated table of sounds
 * per skill id and level, and indexes the wav entries found in the sound zip archives. It then
 * subscribes OnCast to the session's cast event. OnCast plays the cast sounds and cast voice on
 * the caster right away and, unless the skill is a shot skill, queues a phase-1 job. Update fires
 * due jobs: phase 1 plays the shot sounds and re-queues the job as phase 2 after the fly time, and
 * phase 2 plays the hit sounds. Spawn decodes clips on first use, caches them, and plays each one
 * on a temporary 3D AudioSource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using L2.State;
using L2.State.Objects;
using L2.State.Skills;
using L2.Actor.Presence;
using L2.World.Coords;
using L2.World.Map;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 技能声音 = 技能声音.tsv（施法声 / 出弹声 / 命中声 + 施法喊声 / 出弹喊声）+ zip 里的 wav。
    ///
    /// 什么时候响：
    ///   施法声 —— 收到施法就在施法者身上放，连同按外形职业取的施法喊声。
    ///   出弹声 —— 命中时刻（HitTimeMs + 施法者 ReleaseLead）到了在施法者身上放，连同出弹喊声；
    ///     出弹类技能（ShotSkills）不在这里排。
    ///   命中声 —— 出弹后再过飞行时间放（优先目标模型位置，无模型落坐标处）。
    /// 挂在模型上的声音在 Vector3.up*20 处（≈ 胸口高）并跟着模型走；声音离镜头超过 MaxDistance 不放。
    /// </summary>
    public sealed class SkillSounds : MonoBehaviour
    {
        /// <summary>
        /// On and Log are static, so every instance shares them; On is checked again in Spawn, so
        /// turning it off also silences jobs already queued.
        /// </summary>
        public Camera Cam; public static bool On = true; public static bool Log;
        /// <summary>距离衰减的最大距离（米），再远就静音，省一堆 AudioSource。</summary>
        public float MaxDistance = 2000f;
        /// <summary>技能声音.tsv 的声音半径（米）× 这个系数 = 衰减距离。默认 ×25。</summary>
        public float RadiusScale = 25f;
        /// <summary>整体音量 0..1。</summary>
        public float Volume = 1f;

        /// <summary>
        /// Sounds from one table line; the two voice arrays are indexed by VoiceIndex and are null
        /// when their column is absent.
        /// </summary>
        private sealed class Row { public Snd[] Cast, Shot, Hit; public string[] CastVoice, ShotVoice; }
        /// <summary>
        /// At is a Time.time deadline; Phase 1 is the shot moment and Phase 2 the impact; Fly is
        /// the seconds between them.
        /// </summary>
        private sealed class Job { public float At; public int Phase; public int Caster; public int Target; public Vector3 TargetPos; public Row R; public float Fly; }
        /// <summary>
        /// Keyed by Key(id, lv); a later duplicate line in the table overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<long, Row> _rows = new Dictionary<long, Row>();
        /// <summary>
        /// Entry paths use forward slashes and are matched case-insensitively; the map also holds
        /// the short alias names added in Init.
        /// </summary>
        private readonly Dictionary<string, ZipArchiveEntry> _zip = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds null for sounds that are missing or failed to decode, so each name is looked up in
        /// the zip only once.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// Vol is on a 0..255 scale (divided by 255 in Spawn); Rad is multiplied by RadiusScale to
        /// give the falloff distance. Both default to 255 and 80.
        /// </summary>
        private struct Snd { public string Name; public float Vol, Rad; }
        private GameSession _s; private ActorDirector _dir; private SkillFx _fx;

        public void Init(GameSession s, ActorDirector dir, string clientDataDir, SkillFx fx)
        {
            _s = s; _dir = dir; _fx = fx;
            // A null data directory falls back to a relative "Sounds" folder.
            var soundsRoot = Path.Combine(clientDataDir ?? "", "Sounds");
            LoadTable(Path.Combine(soundsRoot, "技能声音.tsv"));
            if (Directory.Exists(soundsRoot))
                foreach (var zipPath in Directory.GetFiles(soundsRoot, "技能声音*.zip"))
                    try
                    {
                        // The archive is kept open because the stored entries are opened later by
                        // Clip.
                        var z = new ZipArchive(new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), ZipArchiveMode.Read);
                        foreach (var e in z.Entries)
                        {
                            // Backslashes are normalized so lookups built with '/' in Clip match.
                            var n = e.FullName.Replace('\\', '/');
                            _zip[n] = e;
                            // 目录/前缀.名字.wav 亦可按 目录/名字.wav 查
                            var i1 = n.IndexOf('/'); var di = n.LastIndexOf('.', n.Length - 5);
                            // The alias is added only when that name is free, so an earlier entry
                            // or alias keeps it. A real entry with that exact name found later
                            // overwrites it through the line above.
                            if (i1 > 0 && di > i1) { var alt = n.Substring(0, i1 + 1) + n.Substring(di + 1); if (!_zip.ContainsKey(alt)) _zip[alt] = e; }
                        }
                    }
                    catch (Exception ex) { Debug.LogWarning("[技能声音] " + zipPath + " 读不了：" + ex.Message); }
            Debug.Log($"[技能声音] 表 {_rows.Count} 行、声音档 {_zip.Count} 个");
            // The subscription comes last, so the table and zip index are ready before any cast is
            // handled.
            _s.Skills.Cast += OnCast;
        }

        void OnDestroy()
        {
            // Unsubscribing stops the session from calling a destroyed component.
            if (_s != null) { _s.Skills.Cast -= OnCast; }
        }

        /// <summary>
        /// The id goes in the high bits and the low 16 bits of the level in the low bits. For
        /// example, id 1177 and level 3 give 1177·65536+3 = 77135875.
        /// </summary>
        static long Key(int id, int lv) { return ((long) id << 16) | (uint) (lv & 0xffff); }

        void LoadTable(string path)
        {
            if (!File.Exists(path)) { Debug.Log("[技能声音] 没有 " + path); return; }
            foreach (var line in File.ReadAllLines(path))
            {
                // Blank lines and lines starting with '#' are skipped.
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                // A line needs an id, a level and three sound columns; lines whose id or level is
                // not an integer are dropped.
                if (f.Length < 5 || !int.TryParse(f[0], out var id) || !int.TryParse(f[1], out var lv)) continue;
                // 第 6 列施法喊声、第 7 列出弹喊声，";"-split 且按外形职业索引
                var row = new Row { Cast = Snds(f[2]), Shot = Snds(f[3]), Hit = Snds(f[4]) };
                row.CastVoice = f.Length > 5 ? f[5].Split(';') : null; row.ShotVoice = f.Length > 6 ? f[6].Split(';') : null;
                _rows[Key(id, lv)] = row;
            }
        }

        /// <summary>
        /// Parses "name@vol@rad;..." into sounds. "a@128@40;b" gives a (128, 40) and b (255, 80);
        /// empty parts are skipped, and numbers that fail to parse keep the defaults.
        /// </summary>
        static Snd[] Snds(string cell)
        {
            if (string.IsNullOrEmpty(cell)) return Array.Empty<Snd>();
            var list = new List<Snd>();
            foreach (var part in cell.Split(';'))
            {
                if (part.Length == 0) continue;
                var m = part.Split('@');
                var s = new Snd { Name = m[0], Vol = 255f, Rad = 80f };
                if (m.Length > 1 && float.TryParse(m[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) s.Vol = v;
                if (m.Length > 2 && float.TryParse(m[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var r)) s.Rad = r;
                list.Add(s);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Falls back to the nearest lower level down to 1. If level 5 is missing but level 3
        /// exists, the level-3 row is used. Levels of 0 or less only match exactly.
        /// </summary>
        bool Find(int id, int lv, out Row r)
        {
            if (_rows.TryGetValue(Key(id, lv), out r)) return true;
            for (var i = lv - 1; i >= 1; i--)
                if (_rows.TryGetValue(Key(id, i), out r)) return true;
            return false;
        }

        /// <summary>施法者外形职业的喊声索引（0..15），技能声音.tsv 喊声列按这个索引取音名。
        /// 非玩家 = -1，未知外形 = 16。</summary>
        static int VoiceIndex(WorldObject o)
        {
            // Non-players get -1, so Voice plays nothing for them.
            if (!(o is PlayerObject p)) return -1;
            switch (RaceModels.Key(p.Race, p.Sex, p.BaseClass))
            {
                case "MFighter": return 0; case "FFighter": return 1; case "MDarkElf": return 2; case "FDarkElf": return 3;
                case "MDwarf": return 4; case "FDwarf": return 5; case "MElf": return 6; case "FElf": return 7;
                case "MMagic": return 8; case "FMagic": return 9; case "MOrc": return 10; case "FOrc": return 11;
                case "MShaman": return 12; case "FShaman": return 13; case "MKamael": return 14; case "FKamael": return 15;
                default: return 16;
            }
        }

        /// <summary>
        /// Returns null when there is no director or no view for the id.
        /// </summary>
        ActorView View(int id) { return _dir != null && _dir.Views.TryGetValue(id, out var v) ? v : null; }

        void OnCast(CastInfo c)
        {
            // A skill with no row produces no sound and no job.
            if (!On || !Find(c.SkillId, c.Level, out var r)) return;
            var caster = View(c.CasterId);
            // The target coordinates are converted now, so the hit sound still has a place if the
            // target's view is gone by impact time.
            var tgtPos = WorldCoords.ToUnity(c.TargetX, c.TargetY, c.TargetZ);

            // 同一施法者上一发还没出弹就又施法：未出弹的排程作废（施法声响过就定了，不回头停）
            _jobs.RemoveAll(x => x.Caster == c.CasterId && x.Phase == 1);
            var vi = caster != null ? VoiceIndex(caster.Obj) : -1;
            if (caster != null)
            {
                foreach (var s in r.Cast) Play(s, caster.transform);
                Voice(r.CastVoice, vi, caster.transform);
            }
            // Shot skills only get their cast sound and voice here; no shot or hit job is queued.
            if (ShotSkills.IsShot(c.SkillId)) return;

            var lead = caster != null ? caster.ReleaseLead : 0f;
            float fly = _fx != null ? _fx.FlyTimeOf(c.SkillId, c.Level) : 0f;
            // HitTimeMs 800 with a lead of 0.2 puts the job 1.0 s from now; a negative sum is
            // clamped to 0, so the job fires on the next Update.
            _jobs.Add(new Job { At = Time.time + Mathf.Max(0f, c.HitTimeMs / 1000f + lead), Phase = 1, Caster = c.CasterId, Target = c.TargetId, TargetPos = tgtPos, R = r, Fly = fly });

            // The debug line is written for player casters only; the voice names are resolved with
            // the same bounds checks as Voice and are blank when out of range.
            if (caster != null && caster.Obj is PlayerObject)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var x in r.Cast) sb.Append(x.Name).Append(' ');
                sb.Append("| ");
                foreach (var x in r.Shot) sb.Append(x.Name).Append(' ');
                sb.Append("| ");
                foreach (var x in r.Hit) sb.Append(x.Name).Append(' ');
                var cv = vi >= 0 && r.CastVoice != null && vi < r.CastVoice.Length ? r.CastVoice[vi] : "";
                var sv = vi >= 0 && r.ShotVoice != null && vi < r.ShotVoice.Length ? r.ShotVoice[vi] : "";
                ActorView.OrigLog("  声音 " + caster.Obj.Name + " " + c.SkillId + "-" + c.Level + " " + sb + " 喊声[" + cv + "][" + sv + "]");
            }
        }

        void Update()
        {
            for (var i = 0; i < _jobs.Count; i++)
            {
                var j = _jobs[i];
                if (Time.time < j.At) continue;
                // Decrementing i keeps the loop on the element that slid into this slot. A
                // re-queued phase-2 job with zero fly time is due at once and fires later in this
                // same pass.
                _jobs.RemoveAt(i--);
                if (j.Phase == 1) // 出弹时刻 → 出弹声，再过飞行时间排命中声
                {
                    // The caster is looked up again because its view may have despawned since the
                    // cast.
                    var cv = View(j.Caster);
                    if (cv != null)
                    {
                        foreach (var s in j.R.Shot) Play(s, cv.transform);
                        Voice(j.R.ShotVoice, VoiceIndex(cv.Obj), cv.transform);
                    }
                    // With no hit sounds, the job is simply dropped after its shot sounds.
                    if (j.R.Hit.Length != 0) { j.Phase = 2; j.At = Time.time + j.Fly; _jobs.Add(j); }
                }
                else // 弹道到命中点 → 命中声
                {
                    // Hit sounds follow the target's model when it has a view, and otherwise play
                    // at the stored target coordinates.
                    var tv = View(j.Target);
                    foreach (var h in j.R.Hit)
                        if (tv != null) Play(h, tv.transform); else PlayAt(h.Name, j.TargetPos, h.Vol, h.Rad);
                }
            }
        }

        void Voice(string[] voices, int idx, Transform at)
        {
            // A missing column, a non-player or unknown index beyond the list, or an empty name
            // plays nothing.
            if (voices == null || idx < 0 || idx >= voices.Length || string.IsNullOrEmpty(voices[idx])) return;
            Play(new Snd { Name = voices[idx], Vol = 255f, Rad = 80f }, at);
        }

        /// <summary>
        /// Maps a sound name to a zip path by splitting at the first dot only. "pkg.name" becomes
        /// "pkg/name.wav", "a.b.c" becomes "a/b.c.wav", and a name without a dot becomes
        /// "name.wav".
        /// </summary>
        AudioClip Clip(string frame)
        {
            if (_clips.TryGetValue(frame, out var c)) return c;
            c = null;
            var i = frame.IndexOf('.');
            var guess = i > 0 ? frame.Substring(0, i) + "/" + frame.Substring(i + 1) + ".wav" : frame + ".wav";
            if (_zip.TryGetValue(guess, out var e))
            {
                try
                {
                    // The entry is read fully into memory before being handed to Wav.Load.
                    byte[] b; using (var s = e.Open()) using (var ms = new MemoryStream()) { s.CopyTo(ms); b = ms.ToArray(); }
                    c = Wav.Load(b, frame);
                }
                catch (Exception ex) { Debug.LogWarning("[技能声音] " + frame + " 读不了：" + ex.Message); }
            }
            else if (Log) Debug.Log("[技能声音] 没有这个声音档 " + guess);
            _clips[frame] = c; return c; // 缺档记 null 不重复读
        }

        private void Play(Snd s, Transform follow) { Spawn(s.Name, follow.position, follow, s.Vol, s.Rad); }
        /// <summary>播一个位置的声音（无跟随）：目标无模型时落在坐标处的命中声。</summary>
        public void PlayAt(string name, Vector3 pos, float vol = 255f, float rad = 80f) { Spawn(name, pos, null, vol, rad); }

        private void Spawn(string name, Vector3 pos, Transform follow, float vol, float rad)
        {
            // The cheap checks run before the clip lookup, so sounds out of range or with no name
            // never read or decode a file.
            if (!On || string.IsNullOrEmpty(name) || !Near(pos)) return;
            var clip = Clip(name);
            if (clip == null) return;
            var go = new GameObject("技能声音 " + name);
            if (follow != null) { go.transform.SetParent(follow, false); go.transform.localPosition = Vector3.up * 20f; } // 胸口高度
            else go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f; // 3D
            src.dopplerLevel = 0f; // 箭飞过来不会一声一声变调
            src.rolloffMode = AudioRolloffMode.Linear; // 线性衰减
            // Rad 80 × 25 gives a max distance of 2000 and a min of 300; Rad 4 gives 100, which is
            // raised to 200, with a min of 30.
            src.maxDistance = Mathf.Max(200f, rad * RadiusScale);
            src.minDistance = src.maxDistance * 0.15f;
            // A Vol of 128 gives about 0.502, scaled by Volume; values above 255 are clamped to
            // full volume.
            src.volume = Mathf.Clamp01(vol / 255f) * Volume;
            src.clip = clip;
            src.Play();
            // 放完再销毁
            UnityEngine.Object.Destroy(go, clip.length + 0.1f);
        }

        // 离镜头太远就不放
        bool Near(Vector3 p)
        {
            // Falls back to Camera.main; with no camera at all, every position counts as near.
            var C = Cam != null ? Cam : Camera.main;
            // Comparing squared distances avoids a square root.
            return C == null || (C.transform.position - p).sqrMagnitude <= MaxDistance * MaxDistance;
        }
    }
}
