/*
 * Resolves item ids to right- and left-hand weapon model files, builds each file once into a
 * hidden prototype, and clones prototypes onto a character rig's bones. A JSON index under the
 * weapons directory is read lazily on first use. It fills a file pair per id and a (type,
 * handness) pair, which drive the stance, animation-slot and two-handed answers. Ids missing from
 * the index are redirected by Alias to an indexed id with the same base name. Model bytes come
 * from a loose file first, else from zip archives in the same directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using L2.Actor.Model;
using L2.Data.Common;
using UnityEngine;

namespace L2.Actor.Presence
{
    public static class WeaponModels
    {
        /// <summary>
        /// Root folder that contains "Weapons". It must be set before the first lookup, because the
        /// index and the zip map are built once and never rebuilt.
        /// </summary>
        public static string ClientDataDir;

        /// <summary>
        /// Stays null until Load runs. After that it is never null again, even if the file is
        /// missing or parsing throws part way, so Load is not retried.
        /// </summary>
        private static Dictionary<int, (string r, string l)> _index;
        /// <summary>
        /// Values are (type, handness), each 0 when the field is absent or the entry is not an
        /// object.
        /// </summary>
        private static readonly Dictionary<int, (int cls, int grip)> _kind = new Dictionary<int, (int, int)>();
        /// <summary>
        /// Failed builds are cached as null, so a missing or broken file is not read again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _protos = new Dictionary<string, GameObject>();
        /// <summary>
        /// An inactive holder kept across scene loads; prototypes parented here never render.
        /// </summary>
        private static GameObject _park;
        /// <summary>
        /// Name prefix of every attached clone; AttachInner uses it to find and remove earlier
        /// weapons.
        /// </summary>
        private const string Tag = "武器 ";

        private static string Dir => Path.Combine(ClientDataDir ?? (RaceModels.AnimationsDir != null ? Path.GetDirectoryName(RaceModels.AnimationsDir) : ""), "Weapons");

        private static void Load()
        {
            _index = new Dictionary<int, (string, string)>();
            string p = Path.Combine(Dir, "武器模型索引.json");
            if (!File.Exists(p)) { Debug.Log($"[武器] 没有 {p}（武器还没转）"); return; }
            try
            {
                if (MiniJson.Parse(File.ReadAllText(p)) is Dictionary<string, object> o)
                    foreach (var kv in o)
                        if (int.TryParse(kv.Key, out int id))
                        {
                            _index[id] = (MiniJson.S(kv.Value, "r"), MiniJson.S(kv.Value, "l"));
                            // A non-numeric type or handness makes Convert throw, which ends the
                            // loop through the outer catch and leaves only the entries read so
                            // far.
                            _kind[id] = kv.Value is Dictionary<string, object> d
                                ? (d.TryGetValue("type", out var t) ? Convert.ToInt32(t) : 0, d.TryGetValue("handness", out var h) ? Convert.ToInt32(h) : 0) : (0, 0);
                        }
                Debug.Log($"[武器] 索引 {_index.Count} 件");
            }
            catch (Exception e) { Debug.LogWarning("[武器] 读索引失败：" + e.Message); }
        }

        /// <summary>预载一件武器的原型模型。</summary>
        public static void Preload(int itemId)
        {
            // Builds both prototypes ahead of time so that a later Attach for this item only
            // clones them.
            if (_index == null) Load();
            itemId = Alias(itemId);
            if (itemId == 0 || !_index.TryGetValue(itemId, out var pr)) return;
            Proto(pr.r); Proto(pr.l);
        }

        public static bool Has(int itemId)
        {
            if (_index == null) Load();
            itemId = Alias(itemId);
            return itemId != 0 && _index.ContainsKey(itemId);
        }

        /// <summary>没有这件武器的模型 → 找同名（底子相同）的那件有模型的。</summary>
        private static Dictionary<int, int> _alias = new Dictionary<int, int>();
        /// <summary>
        /// An id of 0 or an indexed id is returned unchanged. Otherwise the memo or the base-name
        /// table decides, and an unmatched id maps to itself, memoized too. Example: indexed ids 90
        /// and 100 share base "X", so _byName["X"] = 90, and unindexed 120 with base "X" resolves
        /// to 90.
        /// </summary>
        private static int Alias(int id)
        {
            // Reads _index, so every caller runs Load first.
            if (id == 0 || _index.ContainsKey(id)) return id;
            if (_alias.TryGetValue(id, out int v)) return v;
            if (_byName == null)
            {
                _byName = new Dictionary<string, int>();
                foreach (int k in _index.Keys)
                {
                    string b = L2.Data.L2text.Names.ItemBase(k);
                    if (b != "" && (!_byName.TryGetValue(b, out int old) || k < old)) _byName[b] = k;
                }
            }
            string bn = L2.Data.L2text.Names.ItemBase(id);
            var hit = bn != "" && _byName.TryGetValue(bn, out int ki) ? ki : id;
            _alias[id] = hit;
            return hit;
        }
        private static Dictionary<string, int> _byName;

        /// <summary>
        /// A loose file wins over any archive entry.
        /// </summary>
        private static byte[] Read(string file)
        {
            string p = Path.Combine(Dir, file);
            if (File.Exists(p)) return File.ReadAllBytes(p);
            if (_zip == null)
            {
                _zip = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                // Archives whose name contains the marker text are sorted last. Later entries
                // overwrite earlier ones by bare, case-insensitive entry name, so those archives
                // take precedence.
                foreach (string zp in Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.zip").OrderBy(f => Path.GetFileName(f).Contains("自定义") ? 1 : 0).ToArray() : new string[0])
                    try { var z = new ZipArchive(new FileStream(zp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)); foreach (var e in z.Entries) _zip[e.Name] = e; }
                    catch (Exception ex) { Debug.LogWarning($"[武器] {zp} 打不开：{ex.Message}"); }
            }
            // A missing entry returns null, which Proto caches as "no model".
            if (!_zip.TryGetValue(file, out var en)) return null;
            using var s = en.Open(); using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
        }
        private static Dictionary<string, ZipArchiveEntry> _zip;

        private static GameObject Proto(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (_protos.TryGetValue(file, out var g)) return g;
            if (_park == null)
            {
                _park = new GameObject("武器原型（不显示）");
                _park.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_park);
            }
            g = null;
            try
            {
                var bytes = Read(file);
                if (bytes != null)
                {
                    g = L2.World.Render.StaticModel.Build(bytes, Path.GetFileNameWithoutExtension(file));
                    // Passing false keeps the built model's local transform under the holder.
                    g.transform.SetParent(_park.transform, false);
                    ToOriginal(g, file);
                }
            }
            catch (Exception e) { Debug.LogWarning($"[武器] {file} 载入失败：{e.Message}"); }
            _protos[file] = g;
            return g;
        }

        /// <summary>
        /// Files left in their built orientation: every file of an item whose type is 0 or whose
        /// handness is 8. The set is built on the first ToOriginal call.
        /// </summary>
        private static HashSet<string> _keepAxis;

        private static void ToOriginal(GameObject g, string file)
        {
            foreach (var mr in g.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in mr.sharedMaterials)
                {
                    if (m == null) continue;
                    // These are shared materials, so overwriting these properties changes every
                    // renderer using the same material.
                    if (m.HasProperty("_UVPan")) m.SetVector("_UVPan", new Vector4(0, 0, 1, 1));
                    if (m.HasProperty("_UVOsc")) m.SetVector("_UVOsc", Vector4.zero);
                    if (m.HasProperty("_UVRot")) m.SetVector("_UVRot", Vector4.zero);
                }
            if (_keepAxis == null)
            {
                _keepAxis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _index)
                    if (_kind.TryGetValue(kv.Key, out var k) && (k.cls == 0 || k.grip == 8))
                    {
                        if (kv.Value.r != null) _keepAxis.Add(kv.Value.r);
                        if (kv.Value.l != null) _keepAxis.Add(kv.Value.l);
                    }
            }
            if (_keepAxis.Contains(file)) return;
            var mfs = g.GetComponentsInChildren<MeshFilter>(true);
            // The combined bounds of all meshes. With no meshes, lo and hi stay at their extremes,
            // all extents come out equal, and the next check returns.
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            foreach (var mf in mfs) if (mf.sharedMesh != null) { var b = mf.sharedMesh.bounds; lo = Vector3.Min(lo, b.min); hi = Vector3.Max(hi, b.max); }
            var s = hi - lo;
            // Rotates only when Y is strictly the longest extent. Size (0.1, 1.2, 0.05) rotates;
            // (0.1, 1.2, 1.2) does not.
            if (s.y <= s.z || s.y <= s.x) return;
            // Sends whichever Y end lies farther from the origin to +Z. Y from -0.1 to 1.0 gives
            // up → forward.
            var rot = Quaternion.FromToRotation(Mathf.Abs(hi.y) >= Mathf.Abs(lo.y) ? Vector3.up : Vector3.down, Vector3.forward);
            foreach (var mf in mfs)
            {
                // Edits the shared mesh in place, so all clones inherit the rotation. Proto's
                // cache keeps this to one run per file.
                var m = mf.sharedMesh; if (m == null) continue;
                var v = m.vertices; var n = m.normals;
                for (int i = 0; i < v.Length; i++) v[i] = rot * v[i];
                for (int i = 0; i < n.Length; i++) n[i] = rot * n[i];
                // Normals are written back only when their count matches the vertices.
                m.vertices = v; if (n.Length == v.Length) m.normals = n;
                m.RecalculateBounds();
            }
            Debug.Log($"[武器] {file}：刀身沿 Y → 转成沿 Z（原版方向）");
        }

        /// <summary>
        /// Tries an exact bone name, then a case-insensitive one, then a socket synthesized by
        /// HandSocket.
        /// </summary>
        private static Transform FindBone(CharacterRig rig, string name)
        {
            if (rig.Bones.TryGetValue(name, out var t)) return t;
            foreach (var kv in rig.Bones)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return HandSocket(rig, name);
        }

        /// <summary>
        /// "Bip01 R_Hand" and "bip01rhand" both become "bip01rhand".
        /// </summary>
        private static string Norm(string n) { return n.Replace(" ", "").Replace("_", "").ToLowerInvariant(); }
        private static Dictionary<string, (Vector3 p, Quaternion q, Vector3 s, string parent)> _sockets = new Dictionary<string, (Vector3, Quaternion, Vector3, string)>();
        /// <summary>
        /// Copies the named bone's local transform and normalized parent name from the rig returned
        /// for key (0,0,0), caching the result per name. When that rig lacks the bone, the cached
        /// parent is null and every later call returns null.
        /// </summary>
        private static Transform HandSocket(CharacterRig rig, string name)
        {
            if (!_sockets.TryGetValue(name, out var w))
            {
                w = (Vector3.zero, Quaternion.identity, Vector3.one, null);
                var org = RaceModels.Get(RaceModels.Key(0, 0, 0)).Item2;
                if (org != null && org.Bones.TryGetValue(name, out var n) && n.parent != null)
                    w = (n.localPosition, n.localRotation, n.localScale, Norm(n.parent.name));
                _sockets[name] = w;
            }
            if (w.parent == null) return null;
            Transform up = null;
            // Matches this rig's bones on normalized names, so spacing and underscores may differ
            // from the reference rig.
            foreach (var kv in rig.Bones) if (Norm(kv.Key) == w.parent) { up = kv.Value; break; }
            if (up == null) return null;
            var s = new GameObject(name);
            s.transform.SetParent(up, false); s.transform.localPosition = w.p; s.transform.localRotation = w.q; s.transform.localScale = w.s;
            // Registering the socket lets the next FindBone find it directly instead of creating a
            // duplicate.
            rig.Bones[name] = s.transform;
            return s.transform;
        }

        /// <summary>
        /// Clones the prototype under the bone with an identity local transform, so the mesh's own
        /// axes define the grip. Each renderer goes into rig.Attached with shadows off; AttachInner
        /// later removes clones through that list.
        /// </summary>
        private static void Put(CharacterRig rig, string boneName, string file)
        {
            var proto = Proto(file); if (proto == null) return;
            var t = FindBone(rig, boneName); if (t == null) return;
            var inst = UnityEngine.Object.Instantiate(proto, t, false);
            inst.name = Tag + proto.name;
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            inst.transform.localScale = Vector3.one;
            inst.SetActive(true);   // 原型停在 _park（SetActive false）→ 实例要重新激活
            foreach (var mr in inst.GetComponentsInChildren<MeshRenderer>(true))
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rig.Attached.Add(mr);
            }
        }

        /// <summary>这把右手武器是不是双手武器（handness 不是 0/1/9）。</summary>
        public static bool TwoHanded(int item)
        {
            if (_index == null) Load();
            item = Alias(item);
            // Handness 0, 1 and 9 count as one-handed. Ids without a kind entry are not
            // two-handed.
            return _kind.TryGetValue(item, out var k) && k.grip != 1 && k.grip != 9 && k.grip != 0;
        }

        /// <summary>这把左手件是不是盾。</summary>
        private static bool IsShield(int item)
        {
            return _kind.TryGetValue(item, out var k) && k.cls == 0;
        }

        /// <summary>武器 handness → 武器动画栏位（0..10，其余为 0）。</summary>
        public static int AnimIndex(int rItem)
        {
            if (_index == null) Load();
            rItem = Alias(rItem);
            if (rItem == 0 || !_kind.TryGetValue(rItem, out var k)) return 0;
            // Handness outside 0..10 falls back to slot 0.
            if (k.grip >= 0 && k.grip <= 10) return k.grip;
            return 0;
        }

        /// <summary>按右手武器的 handness（和左手件）选站姿 profile。</summary>
        public static string Stance(int rItem, int lItem)
        {
            if (_index == null) Load();
            rItem = Alias(rItem);
            lItem = Alias(lItem);
            if (rItem == 0 || !_kind.TryGetValue(rItem, out var k)) return "Hand";
            switch (k.grip)
            {
                case 2: return "2HS";       // 双手 waist_2HS
                case 3: case 6: case 10: return "Dual";   // 双持
                case 4: return "Pole";      // 枪（长柄）
                case 5: return "Bow";
                case 7: return "Hand";      // 法器 归徒手
                case 8: return "BowGun";
                default: // 其余（含未登记）：没有左手件或左手件不是盾 → 单手
                    // An unindexed left item fails every test here and gets "Shield". Example:
                    // handness 1 with an indexed type-0 left item also gives "Shield".
                    if (lItem == 0 || lItem == rItem || (_index.ContainsKey(lItem) && !IsShield(lItem))) return "1HS";
                    return "Shield";        // 盾 waist_shield
            }
        }

        /// <summary>挂 右手件+左手件 到人物（左手件为 0 或与右手同件时只挂右手）。</summary>
        public static void Attach(CharacterRig rig, int rItem, int lItem)
        {
            var _w = System.Diagnostics.Stopwatch.StartNew();
            // The time and count are added even when AttachInner throws.
            try { AttachInner(rig, rItem, lItem); } finally { ActorLoadClock.Weapon += _w.ElapsedMilliseconds; ActorLoadClock.WeaponN++; }
        }
        private static void AttachInner(CharacterRig rig, int rItem, int lItem)
        {
            if (rig == null) return;
            if (_index == null) Load();
            rItem = Alias(rItem);
            lItem = Alias(lItem);
            // Destroy only takes effect at the end of the frame, so the next line applies the same
            // name test to drop these renderers, plus any nulls, from the list now.
            foreach (var r in rig.Attached)
                if (r != null && r.transform.parent != null && r.transform.parent.name.StartsWith(Tag))
                    UnityEngine.Object.Destroy(r.transform.parent.gameObject);
            rig.Attached.RemoveAll(x => x == null || (x.transform.parent != null && x.transform.parent.name.StartsWith(Tag)));
            if (rItem != 0 && _index.TryGetValue(rItem, out var pr))
            {
                // A single right-hand item can carry a second file for the left hand.
                if (pr.r != null) Put(rig, "Weapon_R_Bone", pr.r);
                if (pr.l != null) Put(rig, "Weapon_L_Bone", pr.l);   // 双手/法杖的左手件
            }
            // A separate left item is attached only when it differs from the right item and has
            // just one file. A shield goes to Shield_L_Bone when that bone exists or can be
            // synthesized, otherwise to Weapon_L_Bone.
            if (lItem != 0 && lItem != rItem && _index.TryGetValue(lItem, out var pl) && pl.r != null && pl.l == null)
                Put(rig, (IsShield(lItem) && FindBone(rig, "Shield_L_Bone") != null) ? "Shield_L_Bone" : "Weapon_L_Bone", pl.r); // 单持左手件：盾件贴 Shield_L_Bone
        }
    }
}
