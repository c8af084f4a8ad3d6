/*
 * Shows a glowing, camera-facing ring that hovers over the point the player chose, with a soft
 * elliptical shadow under it, and fades it out once the character gets near. Create builds the
 * object with its two child quads and leaves it inactive, and Show places it and starts a fade-in.
 * The owner must call Tick every frame with the character position and camera, because the class
 * has no Update of its own. Tick detects arrival, moves alpha toward its target, animates the bob,
 * billboard and pulse, and switches the object off once a hidden marker has fully faded. Both
 * textures are generated in code once and shared by every instance.
 */
using UnityEngine;

namespace L2.Boot
{
    // 点地后的落点指示：发光圈悬浮在落点上方，随镜头转向、呼吸缩放，
    // 地面一圈柔影；角色走近后淡出。
    public sealed class MoveMarker : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances; Tex() builds it on first use and never rebuilds it.
        /// </summary>
        static Texture2D _tex;
        MeshRenderer _mr;
        Material _mat;
        /// <summary>
        /// _alpha is the current brightness in 0..1. _target is 1 while shown and 0 after Hide, and
        /// Tick moves _alpha toward it.
        /// </summary>
        float _alpha, _target;
        /// <summary>
        /// Tap point from Show, kept so Tick can measure the character's horizontal distance to it.
        /// </summary>
        Vector3 _dest;
        /// <summary>
        /// True from Show until Hide; the object is switched off only once this is false and the
        /// fade has finished.
        /// </summary>
        bool _on;

        const float Size = 38f;
        Transform _disc;
        Transform _shadow;
        Material _shMat;
        static Texture2D _shTex;
        // 视觉反馈：悬浮起伏 + 随镜头转向 + 呼吸缩放 + 地面柔影。
        const float Hover = 16f;
        /// <summary>
        /// Time of the last Show, so the bob and pulse restart from phase zero with each new tap.
        /// </summary>
        float _t0;

        // 面向相机的发光立片 + 贴地影子。
        public static MoveMarker Create()
        {
            var go = new GameObject("点地落点");
            var m = go.AddComponent<MoveMarker>();
            m.Build();
            return m;
        }

        /// <summary>
        /// Builds two children: the disc, which Tick repositions in world space every frame, and
        /// the shadow, which stays parented to the marker's tilted frame. The disc uses a shader
        /// named L2/Additive when one exists and Sprites/Default otherwise. Its queue of 3100 draws
        /// after the shadow's 3090, so the glow lands on top.
        /// </summary>
        void Build()
        {
            _disc = new GameObject("圆盘").transform;
            _disc.SetParent(transform, false);
            _disc.gameObject.AddComponent<MeshFilter>().sharedMesh = Quad(false);
            _mr = _disc.gameObject.AddComponent<MeshRenderer>();
            var sh = Shader.Find("L2/Additive") ?? Shader.Find("Sprites/Default");
            _mat = new Material(sh) { mainTexture = Tex(), renderQueue = 3100 };
            _mr.sharedMaterial = _mat;
            _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _mr.receiveShadows = false;
            // Base size; Tick overwrites this scale every frame with the pulsing value.
            _disc.localScale = Vector3.one * Size;
            // 地面影子（确认落地、给光圈一个稳的根）。
            _shadow = new GameObject("影子").transform;
            _shadow.SetParent(transform, false);
            _shadow.gameObject.AddComponent<MeshFilter>().sharedMesh = Quad(true);
            var smr = _shadow.gameObject.AddComponent<MeshRenderer>();
            var shader = Shader.Find("Sprites/Default");
            _shMat = new Material(shader) { mainTexture = ShadowTex(), renderQueue = 3090 };
            smr.sharedMaterial = _shMat;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            smr.receiveShadows = false;
            // Raised one unit along the marker's local up, which Show aligns with the surface
            // normal.
            _shadow.localPosition = Vector3.up * 1f;
            // Ellipse footprint of 28.5 by 17.1, a 0.6 ratio; Tick shrinks both axes together.
            _shadow.localScale = new Vector3(28.5f, 1f, 17.1f);
            // Starts hidden; only Show turns it on, and Tick does nothing while it is off.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Unit quad centred on the origin, lying in the XZ plane when flat and in the XY plane
        /// otherwise. The triangle list holds the face twice with opposite winding, so the quad
        /// draws from both sides whichever way it faces.
        /// </summary>
        static Mesh Quad(bool flat)
        {
            var m = new Mesh { name = flat ? "落点影子" : "落点圆盘" };
            if (flat)
                m.vertices = new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f),
                };
            else
                m.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                };
            m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            return m;
        }

        // 深色软椭圆影子（确认落地，给发光圈一个厚实的根）。
        static Texture2D ShadowTex()
        {
            // Cached after the first build, so every marker shares one texture.
            if (_shTex != null) return _shTex;
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps the pixel centre to -1..1, so r is 1 at the edge midpoints and above 1
                    // in the corners, where alpha clamps to zero.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - r);
                    // Squared falloff capped at 0.55: at the centre r is about 0.016, giving alpha
                    // of about 0.53; at r = 0.5 alpha is 0.25 × 0.55 = 0.1375.
                    a = a * a * 0.55f;
                    px[y * 64 + x] = new Color(0f, 0.02f, 0.08f, a);
                }
            }
            _shTex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "落点影子" };
            _shTex.SetPixels(px);
            // Uploads without mipmaps and drops the CPU copy, so the pixels can no longer be read
            // or changed.
            _shTex.Apply(false, true);
            return _shTex;
        }

        /// <summary>
        /// Moves the marker to the tap point and tilts it so its local up matches the surface
        /// normal, which lays the shadow on slopes. Alpha restarts at 0.2 and rises toward 1, which
        /// takes about 0.13 seconds at 6 per second. Calling it again while visible just retargets
        /// the marker and restarts the animation.
        /// </summary>
        public void Show(Vector3 at, Vector3 normal)
        {
            _dest = at;
            transform.position = at;
            transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
            _on = true;
            _target = 1f;
            _alpha = .2f;
            _t0 = Time.time;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Only starts a fade-out; Tick switches the object off when alpha reaches about zero,
        /// which takes 0.4 seconds from 1 at 2.5 per second.
        /// </summary>
        public void Hide() { _target = 0f; _on = false; }

        public void Tick(Vector3 me, Camera cam)
        {
            // An inactive marker stays untouched until the next Show.
            if (!gameObject.activeSelf) return;
            if (_on)
            {
                var flat = me - _dest; flat.y = 0f;
                // The arrival test ignores height: within 40 units horizontally the marker starts
                // fading. It runs only once per Show because Hide clears _on.
                if (flat.magnitude < 40f) Hide();
            }
            // Fades in at 6 per second and out at 2.5 per second, so appearing is quicker than
            // disappearing.
            _alpha = Mathf.MoveTowards(_alpha, _target, Time.deltaTime * (_target > _alpha ? 6f : 2.5f));
            // 悬浮起伏 + 随镜头转向（広告牌）+ 呼吸缩放 + 地面影子 —— 视觉反馈。
            var t = Time.time - _t0;
            var bob = Mathf.Sin(t * 3.2f);
            // Uses world up, not the tilted local up, so the disc always floats 13 to 19 units
            // straight above the tap point; one bob cycle takes about 1.96 seconds.
            _disc.position = transform.position + Vector3.up * (Hover + 3f * bob);
            if (cam != null)
                _disc.rotation = Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
            // Pulses between 36.1 and 39.9 (38 ± 5%) about every 1.26 seconds.
            _disc.localScale = Vector3.one * Size * (1f + 0.05f * Mathf.Sin(t * 5f));
            // Fading scales the RGB and leaves alpha at 1, since black texels and dark tints add
            // nothing under additive blending.
            _mat.color = new Color(_alpha, _alpha, _alpha, 1f);
            // 影子随起伏微缩、淡深贴底。
            var sk = 0.85f - 0.15f * bob;
            _shadow.localScale = new Vector3(28.5f * sk, 1f, 17.1f * sk);
            _shMat.color = new Color(1f, 1f, 1f, _alpha * sk);
            // 淡出结束后 SetActive(false)，避免每帧渲染全透明的圈。
            if (_alpha <= 0.001f && !_on) gameObject.SetActive(false);
        }

        // 发光圈贴图：外环 + 内环 + 四向箭头 + 中心水滴形，黑底（叠加混合下即透明）。
        static Texture2D Tex()
        {
            // Cached after the first build and shared by all instances.
            if (_tex != null) return _tex;
            const int N = 128;
            var px = new Color[N * N];
            var blue = new Color(0.3f, 0.62f, 1f);
            var pale = new Color(0.85f, 0.95f, 1f);
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // Pixel centre mapped to -1..1 on both axes; r is the distance from the
                    // texture centre.
                    float dx = (x + 0.5f) / N * 2f - 1f;
                    float dy = (y + 0.5f) / N * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float v = 0f;
                    var col = blue;
                    // 外环（含光晕）、内环、内圈淡填充。
                    v += Band(r, 0.62f, 0.035f) + Band(r, 0.62f, 0.12f) * 0.35f;
                    // Inner ring at radius 0.46 at 70% strength; the outer ring above sits at
                    // 0.62, with a sharp band plus a wide halo at 35%.
                    v += Band(r, 0.46f, 0.025f) * 0.7f;
                    // Faint fill inside the inner ring: 0.18 at the centre, falling linearly to 0
                    // at r = 0.46.
                    if (r < 0.46f) v += 0.18f * (1f - r / 0.46f);
                    // 四向指内的箭头。
                    for (int k = 0; k < 4; k++)
                    {
                        float ang = k * Mathf.PI / 2f;
                        float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
                        // along is the distance along the direction k × 90°, and across is the
                        // distance from that axis.
                        float along = dx * c + dy * s;
                        float across = Mathf.Abs(-dx * s + dy * c);
                        if (along > 0.55f && along < 0.95f)
                        {
                            // Half-width peaks at 0.1 where along is 0.7, tapers to 0 at 0.95 and
                            // is 0.04 at the 0.55 cutoff. This gives a wedge on each axis whose
                            // brightness falls linearly from its centre line.
                            float half = 0.1f * (1f - Mathf.Abs(along - 0.7f) / 0.25f);
                            if (across < half) v += 0.9f * (1f - across / Mathf.Max(0.001f, half));
                        }
                    }
                    // 中心水滴形（下圆上尖），偏白。
                    float ax = Mathf.Abs(dx);
                    if (dy > -0.22f && dy < 0.3f)
                    {
                        // Below dy = -0.05 the half-width follows a circle of radius 0.17 centred
                        // at dy = -0.05 (0.0289 is 0.17²); above that it tapers linearly from 0.17
                        // to a point at dy = 0.3.
                        float w = dy < -0.05f
                            ? Mathf.Sqrt(Mathf.Max(0f, 0.028900001f - (dy + 0.05f) * (dy + 0.05f)))
                            : 0.17f * (0.3f - dy) / 0.35f;
                        if (ax < w)
                        {
                            // Brightness runs from 1.1 on the centre line down to 0.55 at the
                            // edge, and the colour shifts 60% toward pale.
                            v += 1.1f * (1f - ax / Mathf.Max(0.001f, w) * 0.5f);
                            col = Color.Lerp(blue, pale, 0.6f);
                        }
                    }
                    // Overlapping shapes add up, so the sum is clamped before it scales the
                    // colour; alpha stays 1 and darkness alone encodes transparency.
                    v = Mathf.Clamp01(v);
                    px[y * N + x] = new Color(col.r * v, col.g * v, col.b * v, 1f);
                }
            }
            _tex = new Texture2D(N, N, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "点地落点",
            };
            _tex.SetPixels(px);
            // Generates mipmaps and drops the CPU copy.
            _tex.Apply(true, true);
            return _tex;
        }

        // 以 at 为中心、半宽 w 的柔和环带强度。
        static float Band(float r, float at, float w)
        {
            // Quadratic falloff that is 1 at the centre and 0 at distance w. For example, with at
            // = 0.62 and w = 0.035, r = 0.64 gives d ≈ 0.571 and a strength of about 0.184.
            float d = Mathf.Abs(r - at) / w;
            return d >= 1f ? 0f : (1f - d) * (1f - d);
        }
    }
}
