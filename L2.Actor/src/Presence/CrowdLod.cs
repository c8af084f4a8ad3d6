/*
 * Draws a crowd of characters at different levels of detail by distance from an eye point. Each
 * frame, CrowdLod first lets CrowdCards handle its queue, then sorts actors nearest first and
 * hands out a limited number of 3D slots. It then ticks each LodActor, which switches its fine and
 * original rigs on or off, shows its flat card, flattens and fades meshes, and sets the name alpha
 * and tier label. CrowdCards is a static, reference-counted cache of cards shared by every actor
 * with the same appearance key. Each card holds eight views of a rig, rendered by a hidden
 * orthographic camera into one strip texture.
 */
using System;
using System.Collections.Generic;
using L2.Actor.Model;
using L2.World.Render;
using UnityEngine;

namespace L2.Actor.Presence
{
    /// <summary>远处人缩成一张叠影</summary>
    public static class CrowdCards
    {
        public static int Live => _cards.Count;
        public static int Shots;
        public static bool Enabled = true;
        /// <summary>
        /// Each card texture is a row of Frames cells of FW by FH pixels, so 8 × 64 = 512 wide and
        /// 128 tall; each cell is twice as tall as it is wide.
        /// </summary>
        const int Frames = 8, FW = 64, FH = 128;
        /// <summary>
        /// During a capture the rig is moved to this layer and the camera culls everything else, so
        /// only that rig is drawn.
        /// </summary>
        const int Layer = 29;
        /// <summary>
        /// Cards are keyed by the KeyOf string; Card.Refs counts how many actors currently hold
        /// each one.
        /// </summary>
        static readonly Dictionary<string, Card> _cards = new Dictionary<string, Card>();
        /// <summary>
        /// Actors waiting to be attached to a card (and shot if needed); Request keeps each actor
        /// in the list at most once.
        /// </summary>
        static readonly List<LodActor> _queue = new List<LodActor>();
        static readonly List<string> _tmp = new List<string>();
        /// <summary>
        /// Original layers and property blocks saved by Shoot, so its finally block can put them
        /// back.
        /// </summary>
        static readonly List<ValueTuple<GameObject, int>> _layers = new List<ValueTuple<GameObject, int>>();
        static readonly List<ValueTuple<Renderer, MaterialPropertyBlock>> _mpbs = new List<ValueTuple<Renderer, MaterialPropertyBlock>>();
        static Camera _cam;
        static Shader _sh;
        static readonly int FadeId = Shader.PropertyToID("_Fade");
        static readonly int FlatId = Shader.PropertyToID("_Flat");
        /// <summary>
        /// The TierSet whose fades were last written into the card materials; it is compared by
        /// reference, so a new set object causes a refresh.
        /// </summary>
        static TierSet _tierFor;

        /// <summary>同一个东西才拼一起</summary>
        public static string KeyOf(CharacterRig rig)
        {
            // Builds one string from the source rig's instance id (Source, or the rig itself), the
            // Y scale rounded to three decimals (1.2 gives "1.2"), and the sorted mesh@texture
            // names of visible parts and active attachments. Sorting makes the key independent of
            // dictionary order, so two rigs that look the same share one card.
            if (rig == null) return null;
            _tmp.Clear();
            foreach (var kv in rig.Parts)
            {
                var r = kv.Value;
                if (r == null || !r.gameObject.activeSelf || r.sharedMesh == null) continue;
                var tex = r.sharedMaterial != null ? r.sharedMaterial.mainTexture : null;
                _tmp.Add(r.sharedMesh.name + "@" + (tex != null ? tex.name : ""));
            }
            foreach (var a in rig.Attached)
                if (a != null && a.gameObject.activeInHierarchy) _tmp.Add("W:" + a.name);
            _tmp.Sort(StringComparer.Ordinal);
            var src = rig.Source != null ? rig.Source : rig;
            return src.GetInstanceID() + "|" + rig.ModelScale.y.ToString("0.###")
                 + "|" + String.Join(",", _tmp);
        }

        /// <summary>
        /// 这个张图还能用吗。贴图被引擎释放就重拍
        /// </summary>
        public static bool Alive(string key)
            => key != null && _cards.TryGetValue(key, out var c) && c.Tex != null && c.Tex.IsCreated();

        public static void Request(LodActor a)
        {
            if (a != null && !_queue.Contains(a)) _queue.Add(a);
        }

        /// <summary>少一个人用；没人用了就放掉</summary>
        public static void Release(string key)
        {
            // A null or unknown key is ignored; the card is freed only when its count drops to
            // zero.
            if (key == null || !_cards.TryGetValue(key, out var c)) return;
            if (--c.Refs > 0) return;
            _cards.Remove(key);
            Free(c);
        }

        /// <summary>
        /// Destroys both materials and the quad mesh, and releases the render texture before
        /// destroying it.
        /// </summary>
        static void Free(Card c)
        {
            if (c.Band != null) UnityEngine.Object.Destroy(c.Band);
            if (c.Near != null) UnityEngine.Object.Destroy(c.Near);
            if (c.Quad != null) UnityEngine.Object.Destroy(c.Quad);
            if (c.Tex != null) { c.Tex.Release(); UnityEngine.Object.Destroy(c.Tex); }
        }

        /// <summary>远/近各一份材质</summary>
        public static Material MatFor(string key, bool near)
        {
            // Returns null for an unknown key; LodActor passes its over flag as near.
            if (!_cards.TryGetValue(key, out var c)) return null;
            return near ? c.Near : c.Band;
        }

        /// <summary>让渡：每 tick 最多拍一张</summary>
        public static void Process(TierSet t)
        {
            // When the tier set object changes, the fade vectors of every cached card are
            // rewritten to match it.
            if (t != _tierFor) { _tierFor = t; foreach (var c in _cards.Values) SetFade(c, t); }
            // Until the scene's 3D progress reaches 1 nothing is shot or attached, and the queue
            // is kept as it is.
            if (DisplayTiers.Scene3DProgress < 1f) return;
            for (int i = 0; i < _queue.Count; i++)
            {
                var a = _queue[i];
                // Each entry is removed before it is handled, so an actor skipped below drops out
                // of the queue. It comes back through LodActor.Tick's two-second check.
                _queue.RemoveAt(i); i--;
                if (a == null || a.Orig == null) continue;
                if (!a.Orig.gameObject.activeInHierarchy || a.Orig.PendingDress != null) continue;
                var key = KeyOf(a.Orig);
                if (key == null) continue;
                bool shot = false;
                if (!Alive(key))          // 还没有 / 图被释放了 就重拍，不能老拿着废图
                {
                    var c = Shoot(a.Orig, t);
                    if (c == null) continue;
                    // A card being shot again replaces the stale entry under the same key. The new
                    // card takes over the old reference count and the old Quad mesh, which gets
                    // the new vertices and bounds, so MeshFilters that already point at it keep
                    // working.
                    if (_cards.TryGetValue(key, out var old))
                    {
                        // Actors already holding this key keep their share and their quad mesh.
                        c.Refs = old.Refs;
                        if (old.Quad != null)
                        {
                            old.Quad.vertices = c.Quad.vertices;
                            old.Quad.bounds = c.Quad.bounds;
                            UnityEngine.Object.Destroy(c.Quad);
                            c.Quad = old.Quad; old.Quad = null;
                        }
                        _cards.Remove(key); Free(old);
                    }
                    _cards[key] = c; shot = true;
                }
                Attach(a, key);
                // At most one card is shot per call; actors whose card is still alive are attached
                // without limit until that point.
                if (shot) break;
            }
        }

        static void Attach(LodActor a, string key)
        {
            var c = _cards[key];
            // On a key change, the new card's count goes up before the old key is released, and
            // the old key's card is freed if this was its last user.
            if (a.CardKey != key) { c.Refs++; Release(a.CardKey); a.CardKey = key; }
            if (a.Card == null)
            {
                // The card object is made once per actor, as a child without shadows; later
                // attaches only reposition it and swap its mesh and material.
                var go = new GameObject("远处照片");
                go.transform.SetParent(a.transform, false);
                go.AddComponent<MeshFilter>();
                a.CardR = go.AddComponent<MeshRenderer>();
                a.CardR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                a.CardR.receiveShadows = false;
                a.Card = go;
            }
            a.Card.transform.localRotation = a.Orig.transform.localRotation;
            // Places the card at the captured bounds centre, which is in Orig's local space. The
            // centre is carried to world space and then into this actor's space.
            a.Card.transform.localPosition = a.transform.InverseTransformPoint(
                a.Orig.transform.TransformPoint(c.Center));
            a.Card.transform.localScale = Vector3.one;
            a.Card.GetComponent<MeshFilter>().sharedMesh = c.Quad;
            a.CardR.sharedMaterial = c.Band;
            // The card starts hidden; LodActor.Tick decides each frame whether it is shown.
            a.CardR.enabled = false;
        }

        static void SetFade(Card c, TierSet t)
        {
            // Each band width is the tier distance times t.Band. Band's _Fade is built from both
            // the CharOrig and CharSil edges, and Near's from the CharSil edge only.
            var far = t.CharOrig * t.Band;
            var near = t.CharSil * t.Band;
            c.Band.SetVector("_Fade", DisplayTiers.FadeInOut(t.CharOrig, far, t.CharSil, near));
            c.Near.SetVector("_Fade", DisplayTiers.FadeOut(t.CharSil, near));
        }

        /// <summary>
        /// Builds a quad centred on the origin in the XY plane, w wide and h tall, with UVs
        /// covering the whole 0..1 range.
        /// </summary>
        static Mesh Quad(float w, float h)
        {
            float x = w * 0.5f, y = h * 0.5f;
            var m = new Mesh { name = "人物照片片" };
            m.vertices = new[]
            {
                new Vector3(-x, -y, 0), new Vector3(x, -y, 0), new Vector3(x, y, 0), new Vector3(-x, y, 0)
            };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // 脑袋会宽过脚底，不扩就会被裁
            m.bounds = new Bounds(Vector3.zero, Vector3.one * Mathf.Max(w, h) * 1.5f);
            return m;
        }

        /// <summary>拍一张八个朝向的照片；没有可见部件就拍不了</summary>
        static Card Shoot(CharacterRig rig, TierSet t)
        {
            // The shader is looked up once and then cached. If it cannot be found, cards are
            // switched off for good and this returns null.
            if (_sh == null) _sh = Shader.Find("L2/Impostor");
            if (_sh == null) { Enabled = false; Debug.LogWarning("[远处照片] 找不到着色器 L2/Impostor，停用"); return null; }

            // 量包围盒：量顶点，框在本地轴上，转身才框得住
            var inv = rig.transform.worldToLocalMatrix;
            bool any = false; Bounds b = default;
            foreach (var kv in rig.Parts)
            {
                var r = kv.Value;
                if (r == null || !r.gameObject.activeSelf || r.sharedMesh == null) continue;
                var bb = r.sharedMesh.bounds;
                var m = inv * r.transform.localToWorldMatrix;
                // The bits of i pick a sign for each axis of the mesh's bounds: bit 0 for x, bit 1
                // for y ((i&2)-1), bit 2 for z ((i&4)/2-1). For example, i = 6 gives (-1, +1, +1).
                // Each of the eight corners is then carried into the rig's local space.
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(bb.center + Vector3.Scale(bb.extents,
                        new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            if (!any) return null;
            // 这框是本地空间的，照片要跟上整体缩放
            var lk = rig.transform.lossyScale;
            // W is twice the horizontal diagonal of the box, so the box fits at any yaw.
            float W = Mathf.Sqrt(b.extents.x * b.extents.x + b.extents.z * b.extents.z) * 2f * lk.x;
            // The height is raised to at least 2W so the width fits a 1:2 cell, with a 6% margin.
            // For example, W = 1 and height 1.5 give max(1.5, 2) × 1.06 = 2.12, and Hs = 1.06.
            float H = Mathf.Max(b.size.y * lk.y, W * FH / FW) * 1.06f;
            float Hs = H * FW / FH;
            var wc = rig.transform.TransformPoint(b.center);

            // The camera is created once and kept across scene loads. It stays disabled so only
            // the explicit Render calls draw, and it clears to transparent black.
            if (_cam == null)
            {
                var go = new GameObject("远处照片相机");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _cam = go.AddComponent<Camera>();
                _cam.enabled = false;
                _cam.orthographic = true;
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = new Color(0, 0, 0, 0);
                _cam.cullingMask = 1 << Layer;
                _cam.allowHDR = false; _cam.allowMSAA = false;
                _cam.useOcclusionCulling = false;
            }
            var tex = new RenderTexture(FW * Frames, FH, 16, RenderTextureFormat.ARGB32)
            { name = "远处照片", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, useMipMap = false };
            // Both Band and Near are made by this local function, so they share the one texture
            // and the same starting settings.
            Material Make()
            {
                var mt = new Material(_sh) { name = "远处照片", mainTexture = tex, enableInstancing = true };
                mt.SetFloat("_Frames", Frames);
                mt.SetFloat("_Cutoff", 0.4f);
                mt.SetFloat("_Radius", 0f);
                mt.SetFloat("_Startup3D", 1f);
                mt.SetFloat("_L2StartupStart", -10000f);
                mt.SetFloat("_StreamStart", -10000f);
                return mt;
            }

            tex.Create();
            _layers.Clear(); _mpbs.Clear();
            // Every child, including inactive ones, is moved to the capture layer, and its old
            // layer is recorded first.
            foreach (var x in rig.GetComponentsInChildren<Transform>(true))
            { _layers.Add(ValueTuple.Create(x.gameObject, x.gameObject.layer)); x.gameObject.layer = Layer; }
            // 拍照时关掉淡出和压平，拍完按原样还回去
            foreach (var r in rig.GetComponentsInChildren<Renderer>(false))
            {
                // One copy of each block keeps the renderer's original values for the restore; the
                // second copy is edited and applied for the shot.
                var mpb = new MaterialPropertyBlock(); r.GetPropertyBlock(mpb); _mpbs.Add(ValueTuple.Create(r, mpb));
                var mpb2 = new MaterialPropertyBlock(); r.GetPropertyBlock(mpb2);
                mpb2.SetVector(FadeId, new Vector4(-2f, -1f, 1e9f, 2e9f));
                mpb2.SetFloat(FlatId, 0f);
                r.SetPropertyBlock(mpb2);
            }
            var fog = RenderSettings.fog; RenderSettings.fog = false;
            const float back = 1f;
            // The camera stands well outside the rig: with H = 2.12, D = 6.36 + 50 = 56.36, and
            // the far plane at 2D keeps the whole rig inside.
            float D = Mathf.Max(H, Hs) * 3f + 50f;
            _cam.orthographicSize = H * 0.5f;
            _cam.aspect = FW / (float)FH;  // 一格一人
            _cam.nearClipPlane = back;
            _cam.farClipPlane = D * 2f;
            _cam.targetTexture = tex;
            try
            {
                // View i is taken from i × 45° around the rig's own up axis, flattened to the
                // horizontal, and drawn into the i-th eighth of the texture.
                for (int i = 0; i < Frames; i++)
                {
                    float ang = i * Mathf.PI * 2f / Frames;
                    var d = rig.transform.TransformDirection(new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)));
                    d.y = 0;
                    d.Normalize();
                    _cam.transform.SetPositionAndRotation(wc + d * D, Quaternion.LookRotation(-d, Vector3.up));
                    _cam.rect = new Rect(i / (float)Frames, 0f, 1f / Frames, 1f);
                    _cam.Render();
                }
            }
            finally
            {
                // These restores run even if rendering throws, so the rig never stays on the
                // capture layer, without fog, or with capture-only fade values.
                _cam.targetTexture = null;
                RenderSettings.fog = fog;
                foreach (var l in _layers) if (l.Item1 != null) l.Item1.layer = l.Item2;
                foreach (var p in _mpbs) if (p.Item1 != null) p.Item1.SetPropertyBlock(p.Item2);
                _layers.Clear(); _mpbs.Clear();
            }
            Shots++;
            // The quad matches one cell, Hs by H. Center is in the rig's local space and is used
            // by Attach.
            var card = new Card { Tex = tex, Band = Make(), Near = Make(), Quad = Quad(Hs, H), Center = b.center, W = Hs, H = H };
            SetFade(card, t);
            return card;
        }

        /// <summary>一张贴图 + 两张材质（远/近各一份）</summary>
        sealed class Card
        {
            public RenderTexture Tex;
            public Material Band, Near;
            public Mesh Quad;
            public int Refs;
            public Vector3 Center;
            public float W, H;
        }
    }

    /// <summary>
    /// 远处给几百个 NPC 省掉骨骼：加细完整真人(最近) → 原版完整真人 → 剪影 → 照片 → 只名字
    /// </summary>
    public sealed class LodActor : MonoBehaviour
    {
        public CharacterRig Fine;   // 加细完整真人（最近；null = 无细模版)
        public CharacterRig Orig;   // 原版完整真人
        public string Label;
        public float NameAlpha;
        public float Distance;
        public string TierName = "";         // 档位名

        internal bool Had3D;
        /// <summary>
        /// Together with Had3D, this freezes the slot decision for 1.5 seconds after each change;
        /// see CrowdLod.LateUpdate.
        /// </summary>
        internal float Hold3DUntil = -1f;   // 上下这条线要各退半格，不退就卡在线上来回闪
        internal string CardKey;            // 它现在贴的是哪张图
        internal GameObject Card;
        internal MeshRenderer CardR;
        /// <summary>
        /// Time.time of the next card check; Tick checks at most every two seconds.
        /// </summary>
        float _cardCheck;

        internal float Flat;
        MaterialPropertyBlock _mpb;
        /// <summary>
        /// The last clip passed to Play and its loop flag, replayed when a rig is switched on while
        /// no peer rig is active.
        /// </summary>
        string _wantClip;
        bool _wantLoop = true;

        static readonly int FadeId = Shader.PropertyToID("_Fade");
        static readonly int FlatId = Shader.PropertyToID("_Flat");

        void OnDestroy()
        {
            // Gives back this actor's share of its card, so the card is freed when no actor holds
            // it.
            CrowdCards.Release(CardKey);
            CardKey = null;
        }

        /// <summary>
        /// Only active rigs play the clip right away; an inactive rig picks it up later through
        /// SetActive.
        /// </summary>
        public void Play(string clip, bool loop = true, bool restart = false, float fade = 0.15f)
        {
            if (Fine != null && Fine.gameObject.activeSelf) Fine.Play(clip, loop, restart, fade);
            if (Orig != null && Orig.gameObject.activeSelf) Orig.Play(clip, loop, restart, fade);
            _wantClip = clip; _wantLoop = loop;
        }
        public void SetSpeed(float s)
        {
            if (Fine != null && Fine.gameObject.activeSelf) Fine.SetSpeed(s);
            if (Orig != null && Orig.gameObject.activeSelf) Orig.SetSpeed(s);
        }
        public void SkipToEnd()
        {
            if (Fine != null && Fine.gameObject.activeSelf) Fine.SkipToEnd();
            if (Orig != null && Orig.gameObject.activeSelf) Orig.SkipToEnd();
        }

        /// <summary>启用一方：从另一方接住进度；没有另一方就按记下的动画重播</summary>
        static void SetActive(CharacterRig r, bool on, CharacterRig other, string clip, bool loop)
        {
            // Does nothing for a null rig or one already in the wanted state, so calling it every
            // frame does not restart animations.
            if (r == null || r.gameObject.activeSelf == on) return;
            r.gameObject.SetActive(on);
            if (!on) return;
            // The rig being switched on prefers to copy the other rig's running state. Otherwise
            // it replays the remembered clip, and a one-shot clip is jumped to its end so it shows
            // the final pose.
            if (other != null && other.gameObject.activeSelf && other.Current != null)
            { r.MatchFrom(other); return; }
            if (clip != null)
            { r.Play(clip, loop, false, 0.15f); if (!loop) r.SkipToEnd(); }
        }

        void Apply(CharacterRig r, Vector4 fade, float flat)
        {
            if (r == null || !r.gameObject.activeSelf) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            foreach (var kv in r.Parts)
            {
                // The block is read first, so other properties already set on the renderer are
                // kept, and only _Fade and _Flat are overwritten.
                kv.Value.GetPropertyBlock(_mpb);
                _mpb.SetVector(FadeId, fade);
                _mpb.SetFloat(FlatId, flat);
                kv.Value.SetPropertyBlock(_mpb);
                // 压平了就只用一根骨
                kv.Value.quality = flat > 0.5f ? SkinQuality.Bone1 : SkinQuality.Auto;
            }
            foreach (var w in r.Attached)
            {
                if (w == null) continue;
                w.GetPropertyBlock(_mpb);
                _mpb.SetVector(FadeId, fade);
                _mpb.SetFloat(FlatId, flat);
                w.SetPropertyBlock(_mpb);
            }
        }

        internal void Tick(float d, bool over, TierSet t, float dt, float scene3DProgress)
        {
            Distance = d;
            // The band widths used below are the tier distance times t.Band, and the fine band is
            // doubled. For example, with CharOrig 100 and Band 0.2, origBand is 20 and Orig stays
            // wanted up to 110.
            float fineBand = t.CharFine * t.Band * 2f;
            float origBand = t.CharOrig * t.Band;
            float silBand = t.CharSil * t.Band;
            float nameBand = t.CharName * t.Band;

            // ── 加细完整真人：有细模 && 没超名额 && 场景就绪 ──
            float fine = Fine != null && !over && scene3DProgress >= 1f ? t.CharFine : -1f;
            bool wantFine = fine > 0f && d < fine + fineBand * 0.5f;
            // ── 原版完整真人：有照片时到原版距离为止，否则到剪影距离为止 ──
            bool cardOk = CrowdCards.Enabled && scene3DProgress >= 1f && CardR != null && CrowdCards.Alive(CardKey);
            // With a live card, Orig is shown only up to the original distance and only within the
            // slot limit. Without one, it reaches the silhouette distance even when over the
            // limit. In both cases Orig starts half a fine band inside the fine range, so the two
            // rigs overlap there.
            bool wantOrig = cardOk ? !over && d < t.CharOrig + origBand * 0.5f
                                      && (!wantFine || d > fine - fineBand * 0.5f)
                                  : d < t.CharSil + silBand * 0.5f
                                      && (!wantFine || d > fine - fineBand * 0.5f);

            SetActive(Fine, wantFine, Orig, _wantClip, _wantLoop);
            SetActive(Orig, wantOrig, Fine, _wantClip, _wantLoop);
            if (wantFine && wantOrig && Orig != null) Orig.SyncTime(Fine);

            // ── 照片 ──
            if (CardR != null)
            {
                // The card shows up to the silhouette edge plus half a band, overlapping Orig's
                // range so one can fade into the other.
                CardR.enabled = cardOk && d < t.CharSil + silBand * 0.5f;
                if (CardR.enabled)
                {
                    var m = CrowdCards.MatFor(CardKey, over);
                    if (m != null && CardR.sharedMaterial != m) CardR.sharedMaterial = m;
                }
            }
            // 每 2 秒查一次照片是否还对得上身上的穿戴
            if (CrowdCards.Enabled && Orig != null && Orig.gameObject.activeInHierarchy
                && Orig.PendingDress == null && Orig.Current != null
                && Time.time >= _cardCheck)
            {
                _cardCheck = Time.time + 2f;
                // A new card is requested when there is none, when its texture is gone, or when
                // the current appearance no longer matches the key.
                if (CardKey == null || !CrowdCards.Alive(CardKey)
                     || CrowdCards.KeyOf(Orig) != CardKey)
                    CrowdCards.Request(this);
            }

            // 有照片就不压平；否则过了原版距离慢慢压成剪影
            float target = cardOk ? 0f : (over ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                t.CharOrig - origBand * 0.5f, t.CharOrig + origBand * 0.5f, d)));
            target = Mathf.Max(target, 1f - scene3DProgress);  // 场景没就绪也平着
            // Flat moves at 1.5 per second, so a full change takes about 0.67 s instead of
            // snapping.
            Flat = Mathf.MoveTowards(Flat, target, dt * 1.5f);

            Apply(Fine, DisplayTiers.FadeOut(fine, fineBand), 0f);
            float edge = cardOk ? t.CharOrig : t.CharSil;
            float band = cardOk ? origBand : silBand;
            Apply(Orig, wantFine ? DisplayTiers.FadeInOut(fine, fineBand, edge, band) : DisplayTiers.FadeOut(edge, band), Flat);

            // The name is fully visible below CharName minus half a band, and gone beyond CharName
            // plus half a band.
            NameAlpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(t.CharName - nameBand * 0.5f, t.CharName + nameBand * 0.5f, d));

            // The label ends at "不显示" when no tier applies and NameAlpha is at most 0.01;
            // LateUpdate counts actors per label.
            if (wantFine && d < fine) TierName = "加细";
            else if (wantOrig && d < edge) TierName = Flat > 0.5f ? "剪影" : "原版";
            else if (cardOk && CardR.enabled) TierName = "照片";
            else TierName = NameAlpha > 0.01f ? "只名字" : "不显示";
        }
    }

    /// <summary>按距离排队，近的先占 3D 名额</summary>
    public sealed class CrowdLod : MonoBehaviour
    {
        public Camera Cam;
        public readonly List<LodActor> Actors = new List<LodActor>();
        public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        readonly List<ValueTuple<float, LodActor>> _sorted = new List<ValueTuple<float, LodActor>>();

        /// <summary>
        /// Both rigs are cloned inactive under a new child object; Tick later decides which of them
        /// to switch on.
        /// </summary>
        public LodActor Add(Transform parent, CharacterRig fineTemplate, CharacterRig origTemplate, string label)
        {
            var go = new GameObject(label);
            go.transform.SetParent(parent, false);
            var a = go.AddComponent<LodActor>();
            a.Label = label;
            if (origTemplate != null)
            {
                a.Orig = CharacterRig.Clone(origTemplate, go.transform);
                a.Orig.FaceParentForward();
                a.Orig.gameObject.SetActive(false);
            }
            if (fineTemplate != null)
            {
                a.Fine = CharacterRig.Clone(fineTemplate, go.transform);
                a.Fine.FaceParentForward();
                a.Fine.gameObject.SetActive(false);
            }
            Actors.Add(a);
            return a;
        }

        void LateUpdate()
        {
            // Without a camera nothing runs: no cards, no ticks, and Counts keeps its last values.
            if (Cam == null) return;
            var t = DisplayTiers.Current;
            CrowdCards.Process(t);
            float s3d = DisplayTiers.Scene3DProgress;
            var eye = DisplayTiers.EyeOr(Cam);
            _sorted.Clear();
            foreach (var a in Actors)
                if (a != null)
                    _sorted.Add(ValueTuple.Create(Vector3.Distance(eye, a.transform.position + Vector3.up * 25f), a));
            _sorted.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            Counts.Clear();
            int used = 0;
            foreach (var s in _sorted)
            {
                var a = s.Item2;
                // Actors at or beyond CharSil are never over the limit and never take a slot.
                bool inRange = s.Item1 < t.CharSil;
                // 已经是 3D 的多给 3 个名额，免得在名额线上来回换
                bool over = inRange && !(used < t.Max3D + (a.Had3D ? 3 : 0));
                // During the hold window the previous decision is kept whatever the count says.
                if (inRange && Time.time < a.Hold3DUntil) over = !a.Had3D;
                bool has3D = inRange && !over;
                if (has3D != a.Had3D) a.Hold3DUntil = Time.time + 1.5f;
                a.Had3D = has3D;
                if (has3D) used++;
                a.Tick(s.Item1, over, t, Time.deltaTime, s3d);
                // TryGetValue leaves n at 0 for a label seen for the first time this frame.
                Counts.TryGetValue(a.TierName, out var n);
                Counts[a.TierName] = n + 1;
            }
        }
    }
}
