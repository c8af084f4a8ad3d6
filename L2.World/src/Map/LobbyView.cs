/*
 * Builds a small lobby scene from a JSON layout in the Maps folder. Open parses the layout, reads
 * the optional camera pose, and can keep only terrain plus objects within a radius of a point. It
 * then stores a Build iterator, which the caller advances by calling Tick each frame until Ready
 * is true. Build decodes each distinct model file once into a hidden prototype under Root and
 * places clones of it. Close stops an unfinished build, destroys the prototypes' meshes and
 * materials, and then destroys Root.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using L2.Data.Common;
using L2.World.Coords;
using L2.World.Render;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace L2.World.Map
{
    // 大厅：用摆件表在这里摆一份上下文，可只摆角色周围半径内的东西。
    // 原型复用 + 节流构建沿用 MapPlacer 的做法。
    public sealed class LobbyView
    {
        /// <summary>
        /// Owns the whole scene: the clones and the hidden prototype holder, so destroying it
        /// removes everything built here.
        /// </summary>
        public GameObject Root;
        /// <summary>
        /// CamPos and CamRot keep their default values when the layout has no "camera" entry.
        /// </summary>
        public Vector3 CamPos;
        public Quaternion CamRot;
        public bool Ready;
        /// <summary>
        /// Total is the entry count after the radius filter; entries without a string "file" count
        /// as neither Placed nor Failed.
        /// </summary>
        public int Placed, Failed, Total;
        /// <summary>
        /// Advanced only by Tick, and set to null once finished or closed.
        /// </summary>
        IEnumerator _build;
        public Dictionary<string, object> Meta;
        /// <summary>
        /// Every prototype Build created, kept so Close can destroy the meshes and materials that
        /// the clones share.
        /// </summary>
        readonly List<GameObject> _protos = new List<GameObject>();

        /// <summary>
        /// Returns null when the file is missing or its root is not a JSON object; with the default
        /// cx or radius, every object is kept.
        /// </summary>
        public static LobbyView Open(string clientData, string file = "Lobby01-选角.json",
            float cx = float.NaN, float cy = float.NaN, float radius = 0)
        {
            var path = Path.Combine(clientData, "Maps", file);
            if (!File.Exists(path)) { Debug.LogWarning("[大厅] 找不到 " + path); return null; }
            var meta = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
            if (meta == null) return null;
            var v = new LobbyView { Root = new GameObject("3D 大厅（" + file + "）"), Meta = meta };
            // The camera entry is optional, but when present its "l2" and "rotator" lists must
            // each hold three numbers.
            if (meta.TryGetValue("camera", out var cm) && cm is Dictionary<string, object> cam)
            {
                var l2 = cam["l2"] as List<object>;
                var rot = cam["rotator"] as List<object>;
                v.CamPos = WorldCoords.ToUnity(F(l2[0]), F(l2[1]), F(l2[2]));
                v.CamRot = UeRot(F(rot[0]), F(rot[1]), F(rot[2]));
            }
            // 按角色过滤：
            //   * 地形（_BSP）每张图都在 → 保留，作地面；
            //   * 其余按 XY 距离框：只留角色周围半径内的。
            List<object> objs = MiniJson.A(meta, "objects");
            if (objs != null && !float.IsNaN(cx) && radius > 0)
            {
                var kept = new List<object>();
                foreach (object o in objs)
                {
                    if (!(o is Dictionary<string, object> d)) continue;
                    if (d.TryGetValue("file", out var fv) && fv is string fs && fs.Contains("/_BSP/"))
                    { kept.Add(o); continue; }    // 地形每张图都在 → 留着当地面
                    // Non-terrain entries must carry an "l2" list with at least two numbers for
                    // the distance test.
                    var l2 = d["l2"] as List<object>;
                    float dx = F(l2[0]) - cx, dy = F(l2[1]) - cy;
                    // Squared distances avoid a square root; with radius 1000, an object at dx 600
                    // and dy 800 gives 1,000,000, which is not below 1,000,000, so it is dropped.
                    if (dx * dx + dy * dy < radius * radius) kept.Add(o);
                }
                objs = kept;
            }
            v.Total = objs?.Count ?? 0;
            // Nothing is loaded here; all work waits for Tick.
            v._build = v.Build(clientData, objs);
            return v;
        }

        /// <summary>
        /// Runs build steps for about 12 ms per call; one step runs until the next new model file
        /// has been loaded, so clones of already loaded files cost no extra yields.
        /// </summary>
        public void Tick()
        {
            if (_build == null) return;
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 12)
                if (!_build.MoveNext()) { _build = null; Ready = true;
                    Debug.Log($"[大厅] 摆好 {Placed} 件（失败 {Failed}）"); return; }
        }

        IEnumerator Build(string clientData, List<object> objs)
        {
            if (objs == null) yield break;
            // Prototypes stay hidden by this inactive parent, while their clones under Root are
            // visible.
            var protoRoot = new GameObject("大厅原型（不显示）");
            protoRoot.SetActive(false);
            protoRoot.transform.SetParent(Root.transform, false);
            // Failed or missing files are cached as null, so each file is tried once and its later
            // entries just count as Failed.
            var byFile = new Dictionary<string, GameObject>();
            foreach (object o in objs)
            {
                if (!(o is Dictionary<string, object> d) || !d.TryGetValue("file", out var fo) || !(fo is string file)) continue;
                if (!byFile.TryGetValue(file, out var proto))
                {
                    proto = null;
                    var p = Path.Combine(clientData, file);
                    try
                    {
                        if (File.Exists(p))
                        {
                            proto = StaticModel.Build(File.ReadAllBytes(p), Path.GetFileNameWithoutExtension(file));
                            proto.transform.SetParent(protoRoot.transform, false);
                            _protos.Add(proto);
                            // Terrain prototypes get the depth offset from MapPlacer.PushBack,
                            // which every clone shares.
                            if (file.Contains("/_BSP/")) MapPlacer.PushBack(proto);
                        }
                    }
                    catch (System.Exception ex) { Debug.LogWarning("[大厅] 模型读不了 " + file + "：" + ex.Message); }
                    byFile[file] = proto;
                    // Yields once after each new file, so each Tick step loads at most one model.
                    yield return null;
                }
                if (proto == null) { Failed++; continue; }
                var l2 = d["l2"] as List<object>;
                var rot = d["rot"] as List<object>;
                var scale = d["scale"] as List<object>;
                // Each entry's "rot" is used directly as an x, y, z, w quaternion, and its "scale"
                // as local scale.
                var go = Object.Instantiate(proto, Root.transform, false);
                go.transform.localPosition = WorldCoords.ToUnity(F(l2[0]), F(l2[1]), F(l2[2]));
                go.transform.localRotation = new Quaternion(F(rot[0]), F(rot[1]), F(rot[2]), F(rot[3]));
                go.transform.localScale = new Vector3(F(scale[0]), F(scale[1]), F(scale[2]));
                // Every clone is handed to StaticLod streaming.
                StaticLod.StartStreaming(go);
                Placed++;
                proto = null;
            }
        }

        // 关闭：销毁原型的 Mesh/Material，再销毁根。
        public void Close()
        {
            // Clearing the iterator makes later Tick calls do nothing.
            _build = null;
            foreach (GameObject p in _protos)
            {
                if (p == null) continue;
                // Destroying Root alone would leave these runtime meshes and materials alive,
                // because they are assets rather than scene objects.
                foreach (MeshFilter mf in p.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null) Object.Destroy(mf.sharedMesh);
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials) if (m != null) Object.Destroy(m);
            }
            _protos.Clear();
            if (Root != null) Object.Destroy(Root);
            Root = null;
        }

        /// <summary>
        /// JSON numbers may arrive as double, long or int; any other value reads as 0.
        /// </summary>
        public static float F(object o) => o is double d ? (float)d : o is long l ? l : o is int i ? i : 0f;

        // camera.rotator 是 UE 旋转（pitch/yaw/roll，单位 32768=180°），手算。
        public static Quaternion UeRot(float pitch, float yaw, float roll)
            => Quaternion.AngleAxis(yaw * 180f / 32768f, Vector3.up)
             * Quaternion.AngleAxis(-pitch * 180f / 32768f, Vector3.right)
             * Quaternion.AngleAxis(-roll * 180f / 32768f, Vector3.forward);
    }
}
