/*
 * Loads every .glb file directly inside each subfolder of StaticMeshes and lays the models out in
 * a grid. The camera orbits the grid and each model is labelled on screen. Start does all loading
 * and layout once, Update only moves the camera, and OnGUI reads the same _items list to place the
 * labels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.World.Render;

namespace L2.Boot
{
    // 静态模型测试画面：把 ClientData/StaticMeshes 底下每个子资料夹里的 .glb 模型全部立起来，
    // 每排 8 个排开，相机绕着整片转，每个模型上方标出名字。
    // 它不走世界、不经过服务器，只用 Render.StaticModel.Build。
    public sealed class StaticPilotScreen : MonoBehaviour
    {
        Camera _cam;
        /// <summary>
        /// The third value is the length of the bounds extents, which sets how high above the model
        /// its label sits.
        /// </summary>
        readonly List<(Transform t, string label, float r)> _items = new List<(Transform, string, float)>();
        string _msg = "载入中…";
        float _angle; float _radius = 1000; Vector3 _center;
        GUIStyle _style, _small;

        /// <summary>
        /// Runs after the first scene loads and creates the screen only when the settings mode is
        /// "static".
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AutoStart()
        {
            if (TestSettings.Mode != "static") return;
            var go = new GameObject("静态模型试点");
            DontDestroyOnLoad(go); go.AddComponent<StaticPilotScreen>();
        }

        void Start()
        {
            Application.runInBackground = true;
            string root = System.IO.Path.Combine(TestSettings.ClientData, "StaticMeshes");
            if (!System.IO.Directory.Exists(root)) { _msg = "找不到资料夹：" + root; return; }

            var files = new List<string>();
            foreach (var dir in System.IO.Directory.GetDirectories(root)) files.AddRange(System.IO.Directory.GetFiles(dir, "*.glb"));
            files.Sort();

            float step = 1;
            foreach (var path in files)
            {
                // A file that fails to build is logged and skipped, so the loaded count can be
                // lower than the file count.
                try
                {
                    var go = StaticModel.Build(System.IO.File.ReadAllBytes(path), System.IO.Path.GetFileNameWithoutExtension(path));
                    var b = Bounds(go);
                    _items.Add((go.transform, go.name, b.extents.magnitude));
                    step = Mathf.Max(step, b.size.x, b.size.z);
                }
                catch (Exception e) { Debug.LogError($"[静态模型试点] {path}：{e.Message}"); }
            }
            // The grid cell is the widest x or z size of any model, capped at 4000 and padded by
            // 10%. Step starts at 1 so the pitch stays positive.
            float pitch = Mathf.Min(step, 4000) * 1.1f;
            int per = 8;
            // The grid fills row by row, 8 per row. With a pitch of 100, item 9 sits at x 100, z
            // 100.
            for (int i = 0; i < _items.Count; i++) _items[i].t.position = new Vector3(i % per * pitch, 0, i / per * pitch);
            // With 20 items there are 19/8+1 = 3 rows, so the center lies 4 pitches along x and
            // 1.5 along z. The radius is at least 4 pitches and never below 800.
            _center = new Vector3(Mathf.Min(_items.Count, per) * pitch / 2, 0, ((_items.Count - 1) / per + 1) * pitch / 2);
            _radius = Mathf.Max(800, pitch * Mathf.Max(4, (_items.Count - 1) / per + 1));

            _cam = Camera.main != null ? Camera.main : new GameObject("Camera").AddComponent<Camera>();
            _cam.farClipPlane = _radius * 6; _cam.nearClipPlane = 5;

            if (FindAnyObjectByType<Light>() == null)
            {
                var l = new GameObject("Light").AddComponent<Light>(); l.type = LightType.Directional;
                l.transform.rotation = Quaternion.Euler(45, 30, 0);
            }
            RenderSettings.ambientLight = new Color(.5f, .5f, .55f);

            _msg = $"已载入 {_items.Count} 个静态模型（{files.Count} 个档）";
            Debug.Log("[静态模型试点] " + _msg);
        }

        static Bounds Bounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one);
            var b = rs[0].bounds; foreach (var r in rs) b.Encapsulate(r.bounds); return b;
        }

        void Update()
        {
            if (_cam == null) return;
            _angle += Time.deltaTime * 8;
            // Turns 8 degrees per second, tilted 30 degrees down, at _radius from the center.
            var off = Quaternion.Euler(30, _angle, 0) * new Vector3(0, 0, -_radius);
            _cam.transform.position = _center + off;
            _cam.transform.LookAt(_center);
        }

        void OnGUI()
        {
            // The styles are built here because GUI.skin can only be used inside OnGUI.
            if (_style == null) { _style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(16, Screen.height / 30) }; _small = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(11, Screen.height / 60), alignment = TextAnchor.MiddleCenter }; }
            GUI.Label(new Rect(20, 20, Screen.width - 40, 60), "静态模型试点　" + _msg, _style);
            if (_cam == null) return;
            foreach (var it in _items)
            {
                var p = _cam.WorldToScreenPoint(it.t.position + Vector3.up * it.r);
                // Points behind the camera are skipped, and y is flipped because GUI coordinates
                // start at the top.
                if (p.z <= 0) continue;
                GUI.Label(new Rect(p.x - 120, Screen.height - p.y - 12, 240, 24), it.label, _small);
            }
        }
    }
}
