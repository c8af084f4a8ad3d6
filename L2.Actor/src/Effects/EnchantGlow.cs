/*
 * Adds two kinds of visual effect to actors: enchant glow on weapons and fishing bobbers.
 * EnchantGlow polls the director's actor views every half second. For each view it works out a
 * weapon item id, enchant level and hero flag, then calls Set on both LOD rigs. Set adds, swaps or
 * removes two things under each attached weapon renderer: a shell child, built by SetAura and
 * drawn through an AuraSource registered in AuraBloom.Sources, and a particle child under the
 * weapon's bone. LoadAura reads the shared config and cubemap the first time it is called.
 * FishingFx keeps one bobber object for each key in the session's fishing floats, animating it and
 * the line every frame.
 */
using System;
using System.Collections.Generic;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.State;
using L2.State.Objects;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>武器强化光。门槛来自 强化光.json：
    /// +EnchantMin 起武器上有光壳，+EffectMin 起再挂一层粒子光效。
    /// 光壳用 L2/EnchantAura 着色器画武器网格，粒子挂在武器骨骼下，人动它动。</summary>
    public sealed class EnchantGlow : MonoBehaviour
    {
        /// <summary>
        /// Global switch: when false, FxFor returns null and SetAura removes shells, so the next
        /// poll tears down every existing glow.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// Compared with av.Lod.Distance; an actor farther away is passed item 0, which makes Set
        /// remove its shell and particles.
        /// </summary>
        public float MaxDistance = 2500f;                          // 相机要比这个再近，远处的人不挂
        // 强化光.json 的门槛，下面 LoadAura 会读出来覆盖这里这个值
        public static int EnchantMin = 4;                          // 光壳门槛
        /// <summary>
        /// Like EnchantMin, this keeps its default only when LoadAura finds no config file or fails
        /// before assigning it.
        /// </summary>
        public static int EffectMin = 7;                           // 粒子光效门槛
        /// <summary>
        /// The particle child's full name is this prefix plus the effect path, and Set compares
        /// that full name to tell whether the same effect is already attached.
        /// </summary>
        private const string Mark = "强化光 ";                      // 粒子光效物体的名字前缀
        private static float _period = 1f;                         // 光壳渐变一个周期几秒
        // 强化光.json 里各级光壳的颜色与透明度
        private static readonly Dictionary<int, (Color c1, Color c2, float op)> _lv = new Dictionary<int, (Color, Color, float)>();
        /// <summary>
        /// Default hero shell colour, replaced only when the config has a "hero" section.
        /// </summary>
        private static Color _heroCol = new Color(57f / 255f, 46f / 255f, 36f / 255f, 1f);
        private static float _heroOp = 1f;                          // 英雄光透明度
        private static float _heroRim = 3f;                         // 英雄光边缘亮度倍数

        private GameSession _s;
        private ActorDirector _dir;
        /// <summary>
        /// Time.time before which Update does nothing.
        /// </summary>
        private float _next;
        private bool _loggedViews;

        /// <summary>
        /// Update returns at once until this has been called with both values non-null.
        /// </summary>
        public void Init(GameSession s, ActorDirector dir) { _s = s; _dir = dir; }

        public static void LogPublic(string msg) { Log(msg); }

        private static void Log(string msg)
        {
            // Writes to the Unity console and also appends to a log file. Any file error is
            // swallowed, so logging never throws into rendering code.
            Debug.Log("[强化光] " + msg);
            try {
                System.IO.File.AppendAllText(System.IO.Path.Combine(Application.dataPath, "..", "Logs", "强化光.log"),
                    System.DateTime.Now.ToString("HH:mm:ss ") + msg + "\n");
            } catch { }
        }

        /// <summary>
        /// True when the weapon's effect path starts with "e_u092"; item 0 returns false without a
        /// lookup. Set uses this to give such weapons the hero shell even when the hero flag is
        /// false.
        /// </summary>
        private static bool HasOwnFx(int itemId)
        {
            string fx = itemId == 0 ? null : FxLibrary.WeaponFx(itemId);
            return fx != null && fx.StartsWith("e_u092");
        }

        /// <summary>武器的粒子光效路径：全局开关开着、强化到 +EffectMin 以上、
        /// 且武器光效以 c_u 开头时才有，否则为 null。</summary>
        public static string FxFor(int itemId, int enchant)
        {
            // Called first so EffectMin comes from the config; after the first call LoadAura
            // returns immediately.
            LoadAura();
            // Example: with EffectMin 7, enchant 6 returns null and Set removes any particle
            // child.
            if (!On || itemId == 0 || enchant < EffectMin) return null;        // 强化不够不挂
            string fx = FxLibrary.WeaponFx(itemId);
            if (fx == null || !fx.StartsWith("c_u")) return null;   // 只认 c_u 开头的光效
            return fx;
        }

        private void Update()
        {
            // Update runs every frame, but the scan runs at most every 0.5 s.
            if (_s == null || _dir == null || Time.time < _next) return;
            _next = Time.time + 0.5f;
            if (!_loggedViews) { _loggedViews = true; Log($"游戏里开始检查：人物 {_dir.Views.Count} 个"); }
            foreach (ActorView av in _dir.Views.Values)
            {
                if (av == null || av.Lod == null) continue;
                // Zero defaults cover actors that are beyond MaxDistance or are neither players
                // nor NPCs: item 0 gives no particles, and enchant 0 with hero false gives no
                // shell.
                int weapon = 0, enchant = 0; bool hero = false;
                if (av.Lod.Distance <= MaxDistance)
                {
                    // Uses a different paperdoll slot for the local player than for other players;
                    // only players supply an enchant level and hero flag.
                    if (av.Obj is PlayerObject pl) { weapon = pl.PaperdollDisplay[av.IsMe ? 7 : 2]; enchant = pl.WeaponEnchant; hero = pl.Hero; }
                    else if (av.Obj is NpcObject np) { weapon = np.RHand; }          // NPC 只看右手武器
                }
                // Both LOD rigs get the same state, so switching LOD shows the same glow; Set
                // ignores a null rig.
                Set(av.Lod.Fine, weapon, enchant, hero);
                Set(av.Lod.Orig, weapon, enchant, hero);
            }
        }

        /// <summary>按武器与强化等级给模型挂上或拆掉光壳与粒子光效。
        /// hero：挂英雄光壳。</summary>
        public static void Set(CharacterRig rig, int itemId, int enchant, bool hero = false)
        {
            if (rig == null) return;
            // Computed once per rig and shared by every attached renderer.
            string fx = FxFor(itemId, enchant);
            // prm stays null when the item has no parameters; later reads check its length before
            // indexing.
            FxLibrary.WeaponParams.TryGetValue(itemId, out float[] prm);          // 前三个是挂点偏移，第四个是大小
            foreach (var r in rig.Attached)
            {
                if (r == null) continue;
                // The renderer's parent bone. The particle child is searched for and spawned among
                // this bone's children, while the shell goes under the renderer itself.
                Transform f = r.transform.parent;                         // 绑的骨头
                if (f == null) continue;
                // 挂在左手盾骨下的不挂光壳也不挂粒子
                bool dual = f.parent != null && f.parent.name == "Shield_L_Bone";
                // On a left-shield bone both enchant and hero are forced off, so SetAura removes
                // the shell; the particle branch below also removes particles there.
                SetAura(r, dual ? 0 : enchant, !dual && (hero || HasOwnFx(itemId)));
                // 粒子光效：我们自己挂的 强化光 子物体在不在
                Transform mine = null;
                // Takes the first child carrying the prefix; only one such child is expected per
                // bone.
                for (int i = 0; i < f.childCount; i++)
                {
                    var c = f.GetChild(i);
                    if (c.name.StartsWith(Mark)) { mine = c; break; }
                }
                if (fx == null || dual)                                   // 没有光效或挂在盾骨下
                {
                    if (mine != null) FxLibrary.Kill(mine.gameObject);
                    continue;
                }
                // The same effect is left running, so polling every 0.5 s does not restart the
                // particles.
                if (mine != null && mine.name == Mark + fx) continue;              // 已挂着同一个光效
                if (mine != null) FxLibrary.Kill(mine.gameObject);                 // 光效变了，旧的要换
                // Example: prm {a, b, c, 1.5} gives size 1.5; a missing fourth value or one ≤ 0
                // gives 1.
                float size = prm != null && prm.Length >= 4 && prm[3] > 0 ? prm[3] : 1f;
                var go = FxLibrary.Spawn(fx, f.position, f.rotation, 1e9f, size, 1f);
                if (go == null) continue;
                go.name = Mark + fx;
                {
                    // Builds a one-line summary of every particle renderer in the new effect
                    // (mode, shader, texture, size, rate); it is logged only when an effect is
                    // spawned.
                    var sb = new System.Text.StringBuilder();
                    foreach (var pr in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        var m = pr.sharedMaterial;
                        var p = pr.GetComponent<ParticleSystem>();
                        sb.Append($" [{pr.name} 画法{pr.renderMode} 材质{(m != null ? m.shader.name : "无")} 贴图{(m != null && m.mainTexture != null ? m.mainTexture.name : "无")} 大小{(p != null ? p.main.startSize.constantMax : 0):0.##} 每秒{(p != null ? p.emission.rateOverTime.constantMax : 0):0.##}]");
                    }
                    Log($"挂上 {fx} 在 {f.name}（武器缩放 {f.lossyScale.x:0.###}，大小参数 {size:0.##}）：{sb}");
                }
                // worldPositionStays keeps the world scale it was spawned with; rotation and
                // position are then reset relative to the bone.
                go.transform.SetParent(f, worldPositionStays: true);      // 保留世界尺寸，转进武器骨下面就跟着动了
                go.transform.localRotation = Quaternion.identity;          // 朝向对齐武器骨
                // The offset axes are reordered: prm[1], prm[2] and prm[0] become x, y and z. For
                // example {5, 1, 2} gives (1, 2, 5).
                go.transform.localPosition = prm != null && prm.Length >= 3 ? new Vector3(prm[1], prm[2], prm[0]) : Vector3.zero;
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;   // 粒子跟着武器骨走，动一下不会留空中拖尾
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;       // 跟武器骨的缩放一起缩放
                    // Clear and replay so the new space and scaling settings take effect from a
                    // clean start.
                    ps.Clear(true); ps.Play(true);
                }
            }
        }


        /// <summary>读一次 强化光.json：门槛、渐变周期、英雄光、各级颜色，
        /// 再拼好环境立方体贴图、找好光壳着色器。</summary>
        private static void LoadAura()
        {
            // Expects a list of at least three numbers; any other shape throws, and the catch
            // below handles it.
            Color C(object v)                       // 资料里十进制 RGB，0-255 转浮点
            {
                var lst = (List<object>)v;
                return new Color(Convert.ToSingle(lst[0]) / 255f, Convert.ToSingle(lst[1]) / 255f, Convert.ToSingle(lst[2]) / 255f, 1f);
            }
            if (_auraLoaded) return;
            // The flag is set before any reading, so a missing file or a parse failure is never
            // retried and the defaults stay in place.
            _auraLoaded = true;
            // A null data directory gives a relative path.
            string dir = System.IO.Path.Combine(FxLibrary.ClientDataDir ?? "", "Effects", "强化光");
            string json = System.IO.Path.Combine(dir, "强化光.json");
            if (!System.IO.File.Exists(json)) { Log("没有 " + json); return; }
            try
            {
                // cfg is null if the root is not an object, and indexing it then throws into the
                // catch. A missing required key throws the same way, leaving values assigned
                // earlier in place and later ones at their defaults.
                var cfg = L2.Data.Common.MiniJson.Parse(System.IO.File.ReadAllText(json)) as Dictionary<string, object>;
                EnchantMin = Convert.ToInt32(cfg["meshShow"]);
                EffectMin = Convert.ToInt32(cfg["effectShow"]);
                _period = Convert.ToSingle(cfg["fadePeriod"]);
                // The hero section is optional, and "rim" inside it is optional too.
                if (cfg.TryGetValue("hero", out object hv) && hv is Dictionary<string, object> hd)
                {
                    var wc = (List<object>)hd["weaponColor"];
                    _heroCol = new Color(Convert.ToSingle(wc[0]) / 255f, Convert.ToSingle(wc[1]) / 255f, Convert.ToSingle(wc[2]) / 255f, 1f);
                    _heroOp = Convert.ToSingle(hd["opacity"]);
                    if (hd.TryGetValue("rim", out object rv)) _heroRim = Convert.ToSingle(rv);
                }
                foreach (var kv in (Dictionary<string, object>)cfg["levels"])
                {
                    var lvl = (Dictionary<string, object>)kv.Value;
                    var item = (C(lvl["c1"]), C(lvl["c2"]), Convert.ToSingle(lvl["opacity"]));
                    // "max" is stored separately as the fallback; numeric keys go into _lv; any
                    // other key is ignored.
                    if (kv.Key == "max") _lvMax = item; else if (int.TryParse(kv.Key, out int n)) _lv[n] = item;
                }
                // 环境贴图：六张 .png 拼成立方体贴图，faces 里的顺序和 Unity 的面序不同，下面按索引对上
                var faces = (List<object>)cfg["faces"];
                // faces must name at least six images, loaded from the same directory as .png
                // files.
                var tex = new Texture2D[6];
                for (int i = 0; i < 6; i++)
                {
                    tex[i] = new Texture2D(2, 2, TextureFormat.RGBA32, false); // 大小会被 LoadImage 替掉
                    ImageConversion.LoadImage(tex[i], System.IO.File.ReadAllBytes(System.IO.Path.Combine(dir, (string)faces[i] + ".png")));
                }
                // The cube size comes from face 0's width, so all six images are expected to be
                // the same square size.
                _cube = new Cubemap(tex[0].width, TextureFormat.RGBA32, false) { name = "Aura001_Cube" };
                _cube.wrapMode = TextureWrapMode.Clamp;
                // faces order 2,3,4,5,0,1 maps onto +X, −X, +Y, −Y, +Z, −Z.
                _cube.SetPixels(tex[2].GetPixels(), CubemapFace.PositiveX);
                _cube.SetPixels(tex[3].GetPixels(), CubemapFace.NegativeX);
                _cube.SetPixels(tex[4].GetPixels(), CubemapFace.PositiveY);
                _cube.SetPixels(tex[5].GetPixels(), CubemapFace.NegativeY);
                _cube.SetPixels(tex[0].GetPixels(), CubemapFace.PositiveZ);
                _cube.SetPixels(tex[1].GetPixels(), CubemapFace.NegativeZ);
                _cube.Apply();
                // May be null; SetAura then removes or skips every shell.
                _auraShader = Shader.Find("L2/EnchantAura");
                Log($"光壳资料：+{EnchantMin} 起光壳、+{EffectMin} 起粒子，{_lv.Count} 级颜色，着色器 {(_auraShader != null ? "有" : "缺")}");
            }
            catch (Exception e) { Log("读 强化光.json 失败：" + e.Message); }
        }

        private static bool _auraLoaded;
        private const string AuraMark = "强化光壳";
        /// <summary>
        /// Stays null if loading failed, which also stops SetAura from building shells.
        /// </summary>
        private static Cubemap _cube;
        private static Shader _auraShader;
        private static (Color c1, Color c2, float op)? _lvMax;

        /// <summary>enchant 是强化等级（低于门槛不挂）；hero 时挂英雄光壳。</summary>
        private static void SetAura(Renderer r, int enchant, bool hero)
        {
            LoadAura();
            Transform mine = null;
            for (int i = 0; i < r.transform.childCount; i++)
            {
                var c = r.transform.GetChild(i);
                if (c.name.StartsWith(AuraMark)) { mine = c; break; }
            }
            // Example: with EnchantMin 4, enchant 3 and hero false gives no shell, and any
            // existing one is destroyed.
            bool want = enchant >= EnchantMin;
            if (!On || _cube == null || _auraShader == null || !(hero || want))   // 开关关了、缺资料或不够门槛，光壳拆掉
            {
                if (mine != null) Destroy(mine.gameObject);
                return;
            }
            // The name encodes the kind and level, so a change of level forces a rebuild; hero
            // takes precedence over level.
            string name = hero ? $"{AuraMark} 英雄" : $"{AuraMark} +{enchant}";
            if (mine != null && mine.name == name) return;        // 一样的不用重建
            if (mine != null) Destroy(mine.gameObject);
            var mf = r.GetComponent<MeshFilter>();
            // Without a mesh nothing is attached, and any old shell has already been destroyed
            // above.
            if (mf == null || mf.sharedMesh == null) return;
            var (c1, c2, op) = hero ? (_heroCol, _heroCol, _heroOp)
                : (_lv.TryGetValue(enchant, out var rec) ? rec : (_lvMax ?? (Color.white, Color.white, 1f)));
            var go = new GameObject(name);                // 挂在武器网格下，本地坐标不变
            // Passing false keeps an identity local transform, so the shell sits exactly on the
            // weapon mesh.
            go.transform.SetParent(r.transform, false);
            // Each shell gets its own material carrying the cubemap, the two colours it fades
            // between, the fade period and the opacity.
            var mat = new Material(_auraShader) { name = name };
            mat.SetTexture("_Cube", _cube);
            mat.SetColor("_Color1", c1);
            mat.SetColor("_Color2", c2);
            mat.SetFloat("_Period", _period);
            mat.SetFloat("_Opacity", op);
            if (hero) mat.SetFloat("_Rim", _heroRim);        // 英雄光边缘亮度倍数
            // AuraSource draws nothing itself; it only registers the mesh and material for
            // AuraBloom.
            var src = go.AddComponent<AuraSource>();
            src.Mesh = mf.sharedMesh; src.Mat = mat;         // 网格和材质交给 AuraSource 去画
            Log($"{name} 挂在 {r.name}：颜色 {c1} ↔ {c2}，透明度 {op}");
        }
    }

    /// <summary>光壳的网格与材质，启用时登记到 AuraBloom.Sources，由它去画。</summary>
    public sealed class AuraSource : MonoBehaviour
    {
        public Mesh Mesh;
        public Material Mat;
        /// <summary>
        /// The Contains check stops duplicate entries when the object is enabled again.
        /// </summary>
        void OnEnable()  { if (!AuraBloom.Sources.Contains(this)) AuraBloom.Sources.Add(this); }
        /// <summary>
        /// Removal on disable (which also runs on destroy) keeps AuraBloom from drawing shells that
        /// were torn down.
        /// </summary>
        void OnDisable() { AuraBloom.Sources.Remove(this); }
    }

    public sealed class FishingFx : MonoBehaviour
    {
        public static bool On = true;
        /// <summary>
        /// Scales the ball, the base, the splash radius and the point where the line meets the
        /// bobber.
        /// </summary>
        public static float BobSize = 8f;
        /// <summary>
        /// Shared materials, each created once on first use.
        /// </summary>
        private static Material _red, _white, _line, _splash;

        /// <summary>
        /// Keyed by the same id used in fish.Floats and in _dir.Views.
        /// </summary>
        private readonly Dictionary<int, GameObject> _bobs = new Dictionary<int, GameObject>();
        private GameSession _s;
        private ActorDirector _dir;

        public void Init(GameSession s, ActorDirector dir) { _s = s; _dir = dir; }

        private void Update()
        {
            if (_s == null) return;
            var fish = _s.RideFish;
            // 人不钓了/功能关了，都把对应浮标销掉
            var gone = new List<int>();
            foreach (var kv in _bobs)
                if (!On || !fish.Floats.ContainsKey(kv.Key)) gone.Add(kv.Key);
            foreach (int k in gone) { if (_bobs[k] != null) Destroy(_bobs[k]); _bobs.Remove(k); }
            if (!On) return;

            foreach (var f in fish.Floats)
            {
                // Also recreates a bobber whose GameObject was destroyed elsewhere.
                if (!_bobs.TryGetValue(f.Key, out var go) || go == null) { go = Make(); _bobs[f.Key] = go; }
                bool hooked = fish.Hooked.Contains(f.Key);
                Vector3 rest = L2.World.Coords.WorldCoords.ToUnity(f.Value.Item1, f.Value.Item2, f.Value.Item3);
                // Example: key 15 gives 15 % 7 = 1, so that bobber runs one second ahead of key
                // 14's phase.
                float t = Time.time + f.Key % 7;   // 各个浮漂不同相，不齐步摇
                // Hooked bobbers swing up to about ±5 units vertically; idle ones move about ±0.8.
                float bob = hooked ? Mathf.Sin(t * 14f) * 3f + Mathf.Sin(t * 5.3f) * 2f   // 咬钩：急跳
                                   : Mathf.Sin(t * 2.2f) * 0.8f;                          // 没咬：水面轻晃
                // 咬钩时浮漂在水面上来回乱晃
                Vector3 drag = hooked ? new Vector3(Mathf.Sin(t * 9f), 0, Mathf.Cos(t * 7f)) * 2.5f : Vector3.zero;
                // Position is rebuilt from the rest point every frame, so the offsets never
                // accumulate.
                go.transform.position = rest + Vector3.up * bob + drag;

                // 水花只在咬钩时喷
                var splash = go.transform.Find("水花")?.GetComponent<ParticleSystem>();
                if (splash != null) { var em = splash.emission; em.enabled = hooked; }

                // 竿尖放在人的前上方，鱼线从竿尖连到浮漂顶，每帧重画
                var line = go.GetComponent<LineRenderer>();
                // The line is drawn only while the same key has an actor view; otherwise it is
                // hidden.
                if (_dir != null && _dir.Views.TryGetValue(f.Key, out var rod) && rod != null)
                {
                    Vector3 fwd = rod.transform.forward; fwd.y = 0;
                    // Forward is flattened to the ground plane; a near-vertical facing falls back
                    // to world forward.
                    fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
                    Vector3 tip = rod.ViewPos + Vector3.up * 75f + fwd * 45f;
                    line.enabled = true;
                    line.SetPosition(0, tip);
                    // Ends half a bobber size above the bobber's centre.
                    line.SetPosition(1, go.transform.position + Vector3.up * BobSize * 0.5f);
                }
                else line.enabled = false;
            }
        }

        /// <summary>一个浮漂：一个红球 + 一片白底 + 一根钓鱼线 + 一圈水花</summary>
        private GameObject Make()
        {
            var go = new GameObject("钓鱼浮标");
            // Parented under this component's object; OnDestroy also destroys the tracked bobbers.
            go.transform.SetParent(transform, false);
            // 红球
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Colliders are removed so the bobber parts take no part in physics or raycasts.
            Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(go.transform, false);
            ball.transform.localScale = Vector3.one * BobSize;
            ball.GetComponent<Renderer>().sharedMaterial = Mat(ref _red, new Color(0.85f, 0.12f, 0.1f));
            // 白色浮漂底座
            var disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(disc.GetComponent<Collider>());
            disc.transform.SetParent(go.transform, false);
            disc.transform.localPosition = Vector3.up * BobSize * 0.45f;
            disc.transform.localScale = new Vector3(0.7f, 0.55f, 0.7f) * BobSize;
            disc.GetComponent<Renderer>().sharedMaterial = Mat(ref _white, new Color(0.95f, 0.95f, 0.92f));
            // 钓鱼线
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.startWidth = lr.endWidth = 0.35f;
            lr.useWorldSpace = true;
            if (_line == null) _line = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.9f, 0.9f, 0.85f, 0.7f) };
            lr.sharedMaterial = _line;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // 水花：一圈向上喷的白粒子，咬钩时才放
            var splashGo = new GameObject("水花");
            splashGo.transform.SetParent(go.transform, false);
            var ps = splashGo.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring. Emission starts disabled, so after Play
            // nothing is emitted until Update enables it on a bite.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 0.6f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(20f, 45f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startColor = new Color(0.9f, 0.95f, 1f, 0.8f);
            main.gravityModifier = 6f;
            // World simulation leaves the spray where it was emitted while the bobber keeps
            // moving.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            var em = ps.emission; em.rateOverTime = 40f; em.enabled = false;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = BobSize * 0.5f;
            shape.rotation = new Vector3(-90f, 0, 0);     // 锥口朝上，粒子顺锥往外飞
            var rend = splashGo.GetComponent<ParticleSystemRenderer>();
            if (_splash == null) _splash = new Material(Shader.Find("Sprites/Default"));
            rend.sharedMaterial = _splash;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return go;
        }

        /// <summary>
        /// Builds the material into the given field the first time and returns the cached one after
        /// that. It falls back to Sprites/Default when Standard is not found.
        /// </summary>
        private static Material Mat(ref Material m, Color c)
        {
            if (m != null) return m;
            var sh = Shader.Find("Standard");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            m = new Material(sh) { color = c };
            return m;
        }

        private void OnDestroy()
        {
            foreach (var go in _bobs.Values) if (go != null) Destroy(go);
            _bobs.Clear();
        }
    }

    /// <summary>pfx 发射器的序号标记。</summary>
    public sealed class FxEmitterTag : MonoBehaviour { public int Index = -1; }

    /// <summary>每帧把自己放到目标位置加偏移，只跟位置不跟转动。</summary>
    public sealed class FxFollow : MonoBehaviour
    {
        public Transform Target;
        public Vector3 Offset;
        private void LateUpdate()
        {
            // Only the position follows the target; rotation is untouched, and a null target
            // leaves the object where it is.
            if (Target != null) transform.position = Target.position + Offset;
        }
    }
}
