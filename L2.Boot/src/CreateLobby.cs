/*
 * Builds and runs the character-creation lobby from a JSON map description in the client data
 * folder. Open parses the file and starts streaming a terrain block. SetRace replaces the scene
 * objects and preview characters for a race. Tick must run every frame: it advances the loaders
 * within a time budget, applies fog and sky, and eases the camera toward the view picked by
 * selection and zoom. Select, SetLook, Turn and the zoom methods all work on one shared list of
 * shown characters by index, and Close releases everything and restores the fog flag and skybox.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using L2.Actor.Presence;
using L2.Data.Common;
using L2.World.Coords;
using L2.World.Map;
using L2.World.Render;
using UnityEngine;
using Object = UnityEngine.Object;

namespace L2.Boot
{
    /// <summary>
    /// 角色创建场景：种族选择 -> 展示角色预览（职业/外形）。
    /// 地图数据：Maps/Lobby02-建角.json。
    /// </summary>
    public sealed class CreateLobby
    {
        /// <summary>
        /// Client data root; it is reused to open per-race scene objects and the sky dome.
        /// </summary>
        readonly string _cd;
        readonly Dictionary<string, object> _meta;
        /// <summary>
        /// Race definitions from the "races" array. An absent array gives an empty list, so RaceDef
        /// returns null for every race.
        /// </summary>
        readonly List<object> _races;
        /// <summary>
        /// Radius passed to LobbyView.Open around each race's anchor point; it defaults to 6000
        /// when the JSON has no "radius".
        /// </summary>
        readonly float _radius;
        readonly Color _fogColor;
        readonly float _fogStart, _fogEnd;

        /// <summary>
        /// Stays null until SetRace finds a race with a view position. While it is null, Ready is
        /// false and Progress is empty.
        /// </summary>
        LobbyView _objs;          // 当前种族的场景物件
        TerrainBlock _terrain;
        /// <summary>
        /// Terrain and character loaders are stepped by Tick and set to null once they finish.
        /// Ready waits for both to be null.
        /// </summary>
        IEnumerator _terrainLoad;
        IEnumerator _charLoad;
        readonly List<Show> _shows = new List<Show>();
        GameObject _charRoot;
        Vector3 _camPos;
        Quaternion _camRot;
        /// <summary>
        /// When true, the next camera update jumps straight to the target instead of easing toward
        /// it; SetRace sets it again.
        /// </summary>
        bool _camSnap = true;
        /// <summary>
        /// Fog on/off state captured at Open, which Close restores.
        /// </summary>
        bool _fogWas;
        Material _sky;
        /// <summary>
        /// Ensures SkyDome.Apply is attempted once only, even when it returns null.
        /// </summary>
        bool _skyTried;

        /// <summary>
        /// -1 means no race is loaded yet, so the first SetRace call never takes the early return.
        /// </summary>
        public int Race = -1;
        public int Zoom;          // 0 = 远景 1 = 中景 2 = 近景
        /// <summary>
        /// Index into _shows, or -1 when no character is selected.
        /// </summary>
        public int Selected = -1;

        /// <summary>当前种族的场景物件、地形和展示角色都已加载完。</summary>
        public bool Ready => _objs != null
            && _objs.Ready && _charLoad == null && _terrainLoad == null;
        /// <summary>
        /// Counts placed plus failed objects against the total. For example, 12 placed, 1 failed
        /// and 40 total gives "13/40".
        /// </summary>
        public string Progress => _objs != null
            ? $"{_objs.Placed + _objs.Failed}/{_objs.Total}" : "";

        CreateLobby(string cd, Dictionary<string, object> meta)
        {
            _cd = cd;
            _meta = meta;
            _races = MiniJson.A(meta, "races")
                ?? new List<object>();
            // LobbyView.F turns a JSON value into a float; the same helper is used for every
            // number read here.
            _radius = meta.TryGetValue("radius", out var rr)
                ? LobbyView.F(rr) : 6000f;
            _fogColor = new Color(0.68f, 0.67f, 0.58f);
            _fogStart = 1500f;
            _fogEnd = 10000f;
            var fog = MiniJson.O(meta, "fog");
            if (fog != null)
            {
                var c = MiniJson.A(fog, "color");
                // Color components are 0–255 in the JSON and scaled to 0–1. For example,
                // [255,128,0] becomes (1, 0.502, 0). With fewer than three entries, the default
                // color stays.
                if (c != null && c.Count >= 3)
                    _fogColor = new Color(LobbyView.F(c[0]) / 255f,
                        LobbyView.F(c[1]) / 255f, LobbyView.F(c[2]) / 255f);
                if (fog.TryGetValue("start", out var fs)) _fogStart = LobbyView.F(fs);
                if (fog.TryGetValue("end", out var fe)) _fogEnd = LobbyView.F(fe);
            }
        }

        /// <summary>
        /// Returns null when the file is missing or its root is not a JSON object, so callers must
        /// check the result.
        /// </summary>
        public static CreateLobby Open(string clientData, string file = "Lobby02-建角.json")
        {
            var path = Path.Combine(clientData, "Maps", file);
            if (!File.Exists(path))
            {
                UnityEngine.Debug.LogWarning($"[建角大厅] 找不到 {path}");
                return null;
            }
            var meta = MiniJson.Parse(File.ReadAllText(path))
                as Dictionary<string, object>;
            if (meta == null) return null;
            var l = new CreateLobby(clientData, meta);
            // 地面地形块
            string terrain = meta.TryGetValue("terrain", out var t) ? t as string : null;
            // The terrain loader is only created here, so Tick drives it. With no "terrain" key,
            // no terrain is loaded and Ready does not wait for it.
            if (!string.IsNullOrEmpty(terrain))
                l._terrainLoad = TerrainBlock.LoadSteps(clientData, terrain,
                    x => l._terrain = x, float.NaN, float.NaN,
                    x => l._terrain = x);
            l._fogWas = RenderSettings.fog;
            return l;
        }

        /// <summary>
        /// Linear search that returns the first entry whose "race" value, truncated to int, equals
        /// the argument. Non-object entries are skipped.
        /// </summary>
        Dictionary<string, object> RaceDef(int race)
        {
            foreach (var r in _races)
            {
                if (r is Dictionary<string, object> d
                    && (int)LobbyView.F(d["race"]) == race) return d;
            }
            return null;
        }

        /// <summary>切换种族：卸载旧种族的场景和角色，加载新种族的地图和角色。</summary>
        public void SetRace(int race)
        {
            // Asking again for the current race does nothing, so repeat calls do not reload.
            if (race == Race) return;
            Race = race;
            Selected = -1;
            Zoom = 0;
            _camSnap = true;
            // The old scene and characters are released before the lookup. A race with no
            // definition therefore leaves an empty lobby that never becomes Ready.
            _objs?.Close();
            _objs = null;
            ClearShows();
            var rd = RaceDef(race);
            if (rd == null) return;
            var view = MiniJson.O(rd, "view");
            var l2 = view != null
                ? MiniJson.A(view, "l2") : null;
            if (l2 != null)
                _objs = LobbyView.Open(_cd, "Lobby02-建角.json",
                    LobbyView.F(l2[0]), LobbyView.F(l2[1]), _radius);
            _charLoad = SpawnShows(rd);
        }

        /// <summary>展示角色（种族定义里 chars 列出的各性别/职业）。</summary>
        IEnumerator SpawnShows(Dictionary<string, object> rd)
        {
            // The root is created before the "chars" check, so ClearShows always has something to
            // destroy after a race switch.
            _charRoot = new GameObject("建角展示角色");
            var chars = MiniJson.A(rd, "chars");
            if (chars == null) yield break;
            foreach (var o in chars)
            {
                // Entries that are not JSON objects are skipped and get no Show.
                if (!(o is Dictionary<string, object> d)) continue;
                var s = new Show
                {
                    Def = d,
                    Type = (int)LobbyView.F(d["type"]),
                    Sex = (int)LobbyView.F(d["sex"]),
                };
                var l2 = MiniJson.A(d, "l2");
                s.BaseYaw = LobbyView.F(d["yaw"]);
                s.Holder = new GameObject(
                    $"展示 {RaceModels.RaceName(Race)} "
                    + (s.Type == 0 ? "战士" : "法师")
                    + (s.Sex == 0 ? "男" : "女"));
                s.Holder.transform.SetParent(_charRoot.transform, false);
                s.Holder.transform.position = WorldCoords.ToUnity(
                    LobbyView.F(l2[0]), LobbyView.F(l2[1]), LobbyView.F(l2[2]));
                s.Holder.transform.rotation = LobbyView.UeRot(0, s.BaseYaw, 0);
                var items = new List<int>();
                var li = MiniJson.A(d, "items");
                if (li != null) foreach (var v in li)
                        items.Add((int)LobbyView.F(v));
                // "r" and "l" are read as ints and handed unchanged to RaceModels.Preview together
                // with the item list.
                int r = (int)LobbyView.F(d["r"]);
                int lo = (int)LobbyView.F(d["l"]);
                string key = RaceModels.Key(Race, s.Sex,
                    ClassFor(Race, s.Type, s.Sex));
                // A failed preview still adds the Show with a null Rig. Its holder keeps Select
                // and HitShow working, and SetLook ignores it.
                try
                {
                    s.Rig = RaceModels.Preview(key, s.Holder.transform,
                        r, lo, items.ToArray());
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[建角大厅] {key} 展示角色出错：{e.Message}");
                }
                _shows.Add(s);
                yield return null;   // 角色之间也切分到帧里（装备解析比较重）
            }
            UnityEngine.Debug.Log(string.Format(
                "[建角大厅] {0}：展示角色 {1} 个", RaceModels.RaceName(Race),
                _shows.Count));
        }

        /// <summary>
        /// Setting _charLoad to null stops a half-finished SpawnShows, so characters after it are
        /// never created.
        /// </summary>
        void ClearShows()
        {
            _charLoad = null;
            foreach (var s in _shows)
                if (s.Holder != null) Object.Destroy(s.Holder);
            _shows.Clear();
            if (_charRoot != null) Object.Destroy(_charRoot);
            _charRoot = null;
        }

        /// <summary>选择性别/标签：选中该角色并把镜头推到胸像。</summary>
        public void Select(int type, int sex)
        {
            // An exact type-and-sex match wins, and the loop keeps the last one. If none matches,
            // the first character of that sex is used. Otherwise i stays -1, which clears the
            // selection.
            int i = -1;
            for (int k = 0; k < _shows.Count; k++)
                if (_shows[k].Type == type && _shows[k].Sex == sex) i = k;
            if (i < 0)
                for (int k = 0; k < _shows.Count; k++)
                    if (_shows[k].Sex == sex) { i = k; break; }
            // Reselecting the current character returns early and keeps whatever zoom the user
            // set.
            if (i == Selected) return;
            Selected = i;
            Zoom = i >= 0 ? 2 : 0;   // 选中角色就推到胸 cam
        }

        /// <summary>给选中角色套用发型/发色/脸型。</summary>
        public void SetLook(int hair, int color, int face)
        {
            if (Selected < 0 || Selected >= _shows.Count) return;
            var s = _shows[Selected];
            if (s.Rig == null) return;
            ArmorModels.SetLook(s.Rig, RaceModels.Key(Race, s.Sex,
                ClassFor(Race, s.Type, s.Sex)), hair, color, face);
        }

        /// <summary>
        /// Zoom only changes with a selection and is clamped to 0–2. Tick reads it to choose the
        /// view.
        /// </summary>
        public void ZoomIn() { if (Selected >= 0) Zoom = Mathf.Min(2, Zoom + 1); }
        public void ZoomOut() { if (Selected >= 0) Zoom = Mathf.Max(0, Zoom - 1); }

        /// <summary>
        /// Degrees add up in Show.Turn and are applied on top of the base yaw around the vertical
        /// axis, so repeated calls keep turning.
        /// </summary>
        public void Turn(float deg)
        {
            if (Selected < 0 || Selected >= _shows.Count) return;
            var s = _shows[Selected];
            s.Turn += deg;
            if (s.Holder != null)
                s.Holder.transform.rotation = LobbyView.UeRot(0, s.BaseYaw, 0)
                    * Quaternion.Euler(0, s.Turn, 0);
        }

        /// <summary>屏幕点中第几个展示角色（-1 = 没中）。</summary>
        public int HitShow(Camera cam, Vector2 guiPos)
        {
            if (cam == null) return -1;
            int best = -1;
            // Hit radius is 8% of screen height; at 1080 pixels it is 86.4. The closest sample
            // under that radius wins.
            float bd = Screen.height * 0.08f;
            for (int i = 0; i < _shows.Count; i++)
            {
                var h = _shows[i].Holder;
                if (h == null) continue;
                // Three sample points sit 10, 30 and 50 units above the holder's origin, so a
                // click anywhere along the body can register.
                for (float y = 10f; y <= 50f; y += 20f)
                {
                    var p = cam.WorldToScreenPoint(
                        h.transform.position + Vector3.up * y);
                    // Points behind the camera have non-positive depth and are ignored.
                    if (p.z <= 0) continue;
                    // Screen y is flipped so it can be compared with GUI coordinates, which start
                    // at the top-left.
                    float d = Vector2.Distance(
                        new Vector2(p.x, Screen.height - p.y), guiPos);
                    if (d < bd) { bd = d; best = i; }
                }
            }
            return best;
        }

        /// <summary>选中角色的身体 Transform（建角 UI 的头像镜头靠这个定位）。</summary>
        public Transform SelectedHolder =>
            Selected >= 0 && Selected < _shows.Count
            && _shows[Selected].Holder != null
            ? _shows[Selected].Holder.transform : null;
        /// <summary>
        /// Out-of-range indices give 0 instead of throwing. ShowSex works the same way.
        /// </summary>
        public int ShowType(int i) => i >= 0 && i < _shows.Count
            ? _shows[i].Type : 0;
        public int ShowSex(int i) => i >= 0 && i < _shows.Count
            ? _shows[i].Sex : 0;

        /// <summary>镜头位置：view/med/chest（L2 坐标 + UE rotator）。</summary>
        static bool Cam(Dictionary<string, object> d, out Vector3 pos,
            out Quaternion rot)
        {
            pos = default; rot = Quaternion.identity;
            // Returns false when either array is missing. Tick then leaves the camera where it is
            // for that frame.
            if (d == null) return false;
            var p = MiniJson.A(d, "l2");
            var r = MiniJson.A(d, "rotator");
            if (p == null || r == null) return false;
            pos = WorldCoords.ToUnity(LobbyView.F(p[0]), LobbyView.F(p[1]),
                LobbyView.F(p[2]));
            rot = LobbyView.UeRot(LobbyView.F(r[0]), LobbyView.F(r[1]),
                LobbyView.F(r[2]));
            return true;
        }

        public void Tick(Camera cam)
        {
            // The terrain loader gets up to about 8 ms per call. The character loader advances one
            // character per call.
            var sw = Stopwatch.StartNew();
            if (_terrainLoad != null)
                while (sw.ElapsedMilliseconds < 8)
                    if (!_terrainLoad.MoveNext()) { _terrainLoad = null; break; }
            _objs?.Tick();
            if (_charLoad != null && !_charLoad.MoveNext()) _charLoad = null;
            // Without a camera, loading still goes on, but fog, sky and camera are not touched.
            if (cam == null) return;
            // 开启线性距离雾，把远处藏起来
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = _fogColor;
            RenderSettings.fogStartDistance = _fogStart;
            RenderSettings.fogEndDistance = _fogEnd;
            // 天空盒：没有就用雾色做底色
            if (!_skyTried)
            {
                _skyTried = true;
                _sky = SkyDome.Apply(_cd, Object.FindAnyObjectByType<Light>(), cam);
            }
            if (_sky != null)
            {
                RenderSettings.skybox = _sky;
                cam.clearFlags = CameraClearFlags.Skybox;
            }
            else
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = _fogColor;
            }
            // 远裁剪面比雾终点多 500，给天空留画位
            cam.farClipPlane = _fogEnd + 500f;
            var rd = RaceDef(Race);
            if (rd == null) return;
            var view = MiniJson.O(rd, "view");
            Vector3 pos; Quaternion rot;
            // Zoom 0, or no valid selection, uses the race's overall "view".
            if (Selected >= 0 && Selected < _shows.Count && Zoom > 0)
            {
                var sh = _shows[Selected].Def;
                // 近景优先 chest，中景优先 med
                var near = Zoom == 2
                    ? MiniJson.O(sh, "chest")
                        ?? MiniJson.O(sh, "med")
                    : MiniJson.O(sh, "med")
                        ?? MiniJson.O(sh, "chest");
                // When a character has neither "chest" nor "med", the race view is used even when
                // zoomed in.
                if (near != null) view = near;
            }
            if (!Cam(view, out pos, out rot)) return;
            // 切种族时硬切，之后慢慢移近
            if (_camSnap) { _camPos = pos; _camRot = rot; _camSnap = false; }
            // This easing is independent of frame rate. At 60 fps k is about 0.057 per frame, and
            // after one second about 97% of the gap is closed, since exp(-3.5) is about 0.03.
            // Unscaled time keeps it moving while the game is paused.
            float k = 1f - Mathf.Exp(-3.5f * Time.unscaledDeltaTime);
            _camPos = Vector3.Lerp(_camPos, pos, k);
            _camRot = Quaternion.Slerp(_camRot, rot, k);
            cam.transform.SetPositionAndRotation(_camPos, _camRot);
        }

        /// <summary>
        /// Only the fog on/off flag is restored. The fog mode, color, distances and the camera
        /// settings keep the values Tick set.
        /// </summary>
        public void Close()
        {
            _objs?.Close(); _objs = null;
            ClearShows();
            _terrainLoad = null;
            if (_terrain != null)
            {
                _terrain.Dispose();
                if (_terrain.Root != null) Object.Destroy(_terrain.Root);
                _terrain = null;
            }
            RenderSettings.fog = _fogWas;
            if (_sky != null)
            {
                // 天空盒已被别处换掉就不动
                if (RenderSettings.skybox == _sky) RenderSettings.skybox = null;
                Object.Destroy(_sky); _sky = null;
            }
        }

        /// <summary>种族 + 标签（0 战士 / 1 法师）+ 性别 → 职业编号。</summary>
        public static int ClassFor(int race, int type, int sex) => race switch
        {
            0 => type == 0 ? 0 : 10,
            1 => type == 0 ? 18 : 25,
            2 => type == 0 ? 31 : 38,
            3 => type == 0 ? 44 : 49,
            4 => 53,
            _ => sex == 1 ? 124 : 123,
        };

        /// <summary>
        /// One preview character: its JSON definition, the holder object that is turned and
        /// hit-tested, an optional rig for look changes, and the base yaw plus accumulated user
        /// turn in degrees.
        /// </summary>
        sealed class Show
        {
            public int Type, Sex;
            public Dictionary<string, object> Def;
            public GameObject Holder;
            public Actor.Model.CharacterRig Rig;
            public float BaseYaw, Turn;
        }
    }
}
