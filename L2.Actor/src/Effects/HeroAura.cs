/*
 * Adds an orbiting light-trail aura to nearby hero players. Every half second, Update walks the
 * ActorDirector's views. It attaches a child named Mark to each hero within MaxDistance, and
 * removes that child from any other view. The two materials and their falloff texture are built
 * once and shared by every aura. Each aura's Sparks component runs Count lines, each with a core
 * trail and a glow trail. Each line circles a random tilted axis for a short time, goes dark for a
 * random gap, then relaunches on a new axis.
 */
using System;
using L2.Actor.Presence;
using L2.State;
using L2.State.Objects;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 英雄光环：给近处的英雄玩家挂上绕身旋转的光线拖尾。
    /// 每条光线绕一根随机倾斜的轴转一段后熄灭，隔一会儿再换轴重起。
    /// </summary>
    public sealed class HeroAura : MonoBehaviour
    {
        public static bool On = true;          // 开关
        /// <summary>
        /// Sparks reads Count only in Build, so a change affects only auras attached afterwards.
        /// </summary>
        public static int Count = 2;           // 同时几条、各自随机方位和走法
        public static Color Tint = new Color(1f, 0.62f, 0.25f, 1f);
        /// <summary>
        /// Compared against the view's Lod.Distance.
        /// </summary>
        public static float MaxDistance = 1500f;   // 只挂近处的英雄
        private const string Mark = "英雄光环";

        private GameSession _s;
        private ActorDirector _dir;
        private static Material _mat, _glow;
        /// <summary>
        /// _tried is set before the shader lookup, so a missing shader is logged once and never
        /// retried. _mat then stays null, which makes AttachTo return null and Update treat every
        /// view as a non-hero.
        /// </summary>
        private static bool _tried;

        public void Init(GameSession s, ActorDirector dir, string clientData) { _s = s; _dir = dir; Prepare(); }

        private static void Prepare()
        {
            if (_tried) return;
            _tried = true;
            var shader = Shader.Find("L2/HeroAura");
            if (shader == null) { EnchantGlow.LogPublic("[英雄光环] 缺着色器 L2/HeroAura"); return; }
            // 拖尾贴图：中轴亮、两侧渐隐。
            var tex = new Texture2D(4, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "英雄光环尾巴" };
            // 4 columns × 32 rows = 128 pixels. Alpha varies only by row, across the trail's
            // width.
            var px = new Color[128];
            for (int v = 0; v < 32; v++)
            {
                // Worked values: row 0 gives t = 0.969 and alpha ≈ 0.0005. Row 15 gives t = 0.031
                // and alpha ≈ 0.93, so the trail is bright along its middle.
                float t = Mathf.Abs((v + 0.5f) / 32f - 0.5f) * 2f;          // 横向离心 0~1
                float a = Mathf.Pow(Mathf.Clamp01(1f - t), 2.2f);           // 中轴亮、两侧暗
                for (int u = 0; u < 4; u++) px[v * 4 + u] = new Color(1, 1, 1, a);
            }
            tex.SetPixels(px);
            // No mipmaps are generated, and the CPU-side pixel copy is released after upload.
            tex.Apply(false, true);
            _mat = new Material(shader) { name = Mark, mainTexture = tex };          // 主线
            _mat.SetColor("_Color", new Color(1.6f, 1.25f, 0.8f, 1f));              // HDR 白金色
            _glow = new Material(shader) { name = "英雄光环（外晕）", mainTexture = tex };  // 外晕
            _glow.SetColor("_Color", Tint);
        }

        /// <summary>在 parent 下挂一份英雄光环。h=碰撞高。</summary>
        public static GameObject AttachTo(Transform parent, float h, string clientData = null)
        {
            Prepare();
            // Returns null when the shader is missing or parent is null.
            if (_mat == null || parent == null) return null;
            var go = new GameObject(Mark);
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<Sparks>();
            s.Build(h, _mat, _glow);
            return go;
        }

        private void Update()
        {
            // _next limits the scan to once every 0.5 s.
            if (_s == null || _dir == null || Time.time < _next) return;
            _next = Time.time + 0.5f;
            foreach (var v in _dir.Views.Values)
            {
                if (v == null) continue;
                bool hero = On && _mat != null && v.Lod != null && v.Lod.Distance <= MaxDistance
                    && v.Obj is PlayerObject po && po.Hero;
                // The aura is found by name, so it depends on AttachTo naming its object Mark.
                var child = v.transform.Find(Mark);
                if (!hero) { if (child != null) Destroy(child.gameObject); }
                else if (child == null)
                {
                    // The collision height is floored at 10, so tiny colliders still get a visible
                    // aura.
                    float h = Mathf.Max(10f, v.Obj.CollisionHeight);
                    AttachTo(v.transform, h);
                    EnchantGlow.LogPublic($"[英雄光环] 挂上 {v.Obj.Name}（碰撞高 {h:0.#}）");
                }
            }
        }
        private float _next;

        /// <summary>光线群：每条绕随机倾斜的轴转一段后熄灭，间隔后再起。</summary>
        private sealed class Sparks : MonoBehaviour
        {
            private sealed class Line
            {
                public Transform T;
                public TrailRenderer Core, Glow;
                public Vector3 U, V;        // 与轴正交的基
                public Vector3 Axis;        // 旋转轴
                public float R, Y, W, A;    // 半径、高度、角速度、当前角度
                public float Until;
                public bool On;
            }

            private Line[] _l;
            private float _h;                 // 碰撞高
            private System.Random _rnd;

            /// <summary>
            /// Returns a uniform random value between a and b.
            /// </summary>
            private float F(float a, float b) => a + (float)_rnd.NextDouble() * (b - a);

            public void Build(float h, Material mat, Material glow)
            {
                _h = h;
                // Seeding from the instance ID gives each aura its own random sequence.
                _rnd = new System.Random(GetInstanceID());
                // Count is clamped to at least one line.
                int n = Mathf.Max(1, HeroAura.Count);
                _l = new Line[n];
                for (int i = 0; i < n; i++)
                {
                    var L = new Line();
                    var go = new GameObject($"光线{i}");
                    go.transform.SetParent(transform, false);
                    L.T = go.transform;
                    // Widths scale with height. For h = 10, the core head is 0.8 wide and the glow
                    // head is 3, and both taper to 0.
                    L.Core = Trail(go, mat, h * 0.08f, 0.22f, new Color(1f, 1f, 1f, 1f));     // 主线
                    var gc = new GameObject("光晕"); gc.transform.SetParent(go.transform, false);
                    L.Glow = Trail(gc, glow, h * 0.3f, 0.2f, new Color(1f, 1f, 1f, 0.55f));   // 外晕
                    _l[i] = L;
                    // The first launch is delayed by a random 0–0.4 s per line, so the lines start
                    // out of step.
                    Off(L, F(0f, 0.4f));   // 开场也不齐步走：各自岔开相位
                }
            }

            private TrailRenderer Trail(GameObject go, Material m, float w, float time, Color head)
            {
                var tr = go.AddComponent<TrailRenderer>();
                tr.sharedMaterial = m;
                tr.time = time;
                // The vertex spacing is 2% of height, so trail detail scales with the character's
                // size.
                tr.minVertexDistance = _h * 0.02f;
                tr.widthCurve = new AnimationCurve(new Keyframe(0, w), new Keyframe(1, 0));   // 头粗尾细
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(new Color(1f, 0.55f, 0.2f), 1) },
                          new[] { new GradientAlphaKey(head.a, 0), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = g;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                tr.textureMode = LineTextureMode.Stretch;
                tr.alignment = LineAlignment.View;   // 面向镜头
                // Trails start dark. Only Launch turns emission on.
                tr.emitting = false;
                return tr;
            }

            private void Off(Line L, float gap)
            {
                L.On = false;
                L.Until = Time.time + gap;
                L.Core.emitting = false; L.Glow.emitting = false;
            }

            /// <summary>新一轮：选轴——与其它条的轴尽量拉开，抽 8 次不成就用最后一次。</summary>
            private void Launch(Line L)
            {
                // The axis is tilted 15–75° from vertical. It is redrawn, up to 8 times, while it
                // lies within 50° of another line's axis or that axis's opposite. A zero Axis
                // marks a line that has not launched yet and is ignored. If all 8 draws fail, the
                // last one is kept.
                Vector3 pick = Vector3.up;
                for (int t = 0; t < 8; t++)
                {
                    float polar = F(15f, 75f) * Mathf.Deg2Rad;
                    float az = F(0f, Mathf.PI * 2f);
                    pick = new Vector3(Mathf.Sin(polar) * Mathf.Cos(az), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(az));
                    bool ok = true;
                    foreach (var o in _l)
                        if (o != L && o.Axis != Vector3.zero && Mathf.Min(Vector3.Angle(pick, o.Axis), Vector3.Angle(pick, -o.Axis)) < 50f)
                        { ok = false; break; }   // 与别的轴（含反向）夹角不足 50° → 重抽
                    if (ok) break;
                }
                L.Axis = pick;
                // U and V form an orthonormal basis of the plane perpendicular to the axis. The
                // 15° minimum tilt keeps the cross product with up non-zero; the Vector3.right
                // fallback only guards against a degenerate result.
                L.U = Vector3.Cross(pick, Vector3.up);
                if (L.U.sqrMagnitude < 1e-4f) L.U = Vector3.right;
                L.U.Normalize();
                L.V = Vector3.Cross(pick, L.U);
                // Radius is 0.7–1.0 × h around a center 0.8–1.3 × h up. Spin is 9–13 rad/s in a
                // random direction. Over the 0.35–0.6 s lit span, that sweeps about 3.2 to 7.8
                // rad, from half a turn to just over a full turn.
                L.R = _h * F(0.7f, 1f);
                L.Y = _h * F(0.8f, 1.3f);
                L.W = F(9f, 13f) * (_rnd.Next(2) == 0 ? 1f : -1f);
                L.A = F(0f, Mathf.PI * 2f);
                L.T.localPosition = Pos(L);
                // Clearing the trails before re-emitting keeps them from streaking across from the
                // previous orbit's last point.
                L.Core.Clear(); L.Glow.Clear();
                L.Core.emitting = true; L.Glow.emitting = true;
                L.On = true;
                L.Until = Time.time + F(0.35f, 0.6f);
            }

            /// <summary>
            /// Gives a point on a circle of radius R in the U–V plane, centered Y above the
            /// parent's origin, at angle A.
            /// </summary>
            private Vector3 Pos(Line L) => new Vector3(0, L.Y, 0) + (L.U * Mathf.Cos(L.A) + L.V * Mathf.Sin(L.A)) * L.R;

            private void Update()
            {
                if (_l == null) return;
                float dt = Time.deltaTime;
                foreach (var L in _l)
                {
                    // Each line alternates between two states. A dark line waits until Until, then
                    // launches. A lit line advances its angle each frame until Until, then goes
                    // dark for 0.15–0.45 s.
                    if (!L.On) { if (Time.time >= L.Until) Launch(L); continue; }
                    L.A += L.W * dt;
                    L.T.localPosition = Pos(L);
                    if (Time.time >= L.Until) Off(L, F(0.15f, 0.45f));   // 熄灭，随机间隔后再起（不齐步）
                }
            }
        }
    }
}
