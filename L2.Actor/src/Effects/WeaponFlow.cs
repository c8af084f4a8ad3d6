/*
 * Every half second, WeaponFlow walks all actor views and picks each one's held weapon item id.
 * Players and NPCs within MaxDistance get their weapon id; every other view gets zero. It then
 * calls Set on both the fine and the original rig. Set compares the marked child already on each
 * attached mesh with the one it wants, and keeps, destroys or rebuilds it through Build. FlowDef
 * chooses and caches, per item id, the emitter definition that becomes the flowing light. Build
 * spawns the whole effect, strips glow layers, reorients particles and reshapes that one emitter.
 * FlowPan then scrolls texture offsets for emitters that carry a pan pair.
 */
using System.Collections.Generic;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.Data.Common;
using L2.State;
using L2.State.Objects;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 武器流光：把武器特效的发射器挂到手里的武器模型上。
    /// 玩家取纸娃娃里手持的武器格，NPC 取右手；盾不挂。
    /// </summary>
    public sealed class WeaponFlow : MonoBehaviour
    {
        /// <summary>
        /// Views beyond this LOD distance get item id zero, so their flow is removed on the next
        /// scan.
        /// </summary>
        public float MaxDistance = 2500f;

        /// <summary>
        /// Prefix of the child object's name. Set finds an existing flow by this prefix and
        /// compares the full name (prefix plus item id) to decide whether to rebuild. Build parses
        /// the item id back out of that name.
        /// </summary>
        const string Mark = "武器流光 ";

        /// <summary>关着就删光。</summary>
        public static bool On = true;
        public static float Strength = 1f;
        public static bool Rise = false;
        /// <summary>true＝把流光发射区收进剑身包围盒。</summary>
        public static bool FitBlade = true;
        /// <summary>亮子横向（绕剑轴）尺寸乘它。</summary>
        public static float Wrap = 1f;
        /// <summary>光段起点，按剑长的比例（剑尖是正值）。</summary>
        public static float BladeFrom = -0.1f;
        /// <summary>光段终点，按剑长的比例。</summary>
        public static float BladeTo = 0.1f;
        public static float FlameWidth = 0.5f;
        public static float FlameLen = 0.84f;
        public static float MoveBack = 0f;
        public static float MoveUp = 0f;
        /// <summary>流光沿剑身的速度范围。</summary>
        public static Vector2 FlowSpeed = new Vector2(4f, 5.5f);
        public static Vector2 RiseSpeed = new Vector2(4f, 7f);

        /// <summary>
        /// Tags every message so flow lines can be told apart in EnchantGlow's log.
        /// </summary>
        static void Log(string msg) => EnchantGlow.LogPublic("[流光] " + msg);

        ActorDirector _dir;
        GameSession _s;
        /// <summary>
        /// Maps each item id to its chosen emitter definition, or to null when none fits. Nulls are
        /// cached too, so FlowDef queries FxLibrary only once per id. The cache is static, so all
        /// instances share it, and nothing here clears it.
        /// </summary>
        static readonly Dictionary<int, Dictionary<string, object>> _defCache = new Dictionary<int, Dictionary<string, object>>();
        /// <summary>
        /// Time.time of the next allowed scan, which throttles Update to one pass per 0.5 seconds.
        /// </summary>
        float _next;

        /// <summary>
        /// Until both references are set, Update returns at once and nothing is attached.
        /// </summary>
        public void Init(GameSession s, ActorDirector dir) { _s = s; _dir = dir; }

        void Update()
        {
            if (_s == null || _dir == null || Time.time < _next) return;
            _next = Time.time + 0.5f;
            foreach (var av in _dir.Views.Values)
            {
                if (av == null || av.Lod == null) continue;
                // Starts at zero, so views that are out of range, or are neither player nor NPC,
                // have their flow stripped.
                int itemId = 0;
                if (av.Lod.Distance <= MaxDistance && av.Obj is PlayerObject po)
                    itemId = po.PaperdollDisplay[av.IsMe ? 7 : 2]; // 手里的武器（WEAPON / RHAND）
                if (av.Lod.Distance <= MaxDistance && av.Obj is NpcObject npc)
                    itemId = npc.RHand; // NPC 取右手
                // Both LOD rigs are updated, so the flow is already present whichever rig is
                // shown. Set returns early on a null rig.
                Set(av.Lod.Fine, itemId);
                Set(av.Lod.Orig, itemId);
            }
        }

        /// <summary>把流光挂到武器上，itemId＝0 或没有特效就删掉。</summary>
        public static void Set(CharacterRig rig, int itemId)
        {
            if (rig == null) return;
            // With On false, flow stays null and every marked child is destroyed.
            var flow = On ? FlowDef(itemId) : null;
            foreach (var r in rig.Attached)
            {
                if (r == null) continue;
                // 盾永远不挂
                var holder = r.transform.parent;
                // A mesh counts as a shield when its holder's parent is named Shield_L_Bone. It
                // then gets want null, so any flow on it is removed.
                bool isShield = holder != null && holder.parent != null && holder.parent.name == "Shield_L_Bone";
                Transform have = null;
                // Looks only at direct children and takes the first one whose name starts with
                // Mark.
                for (int i = 0; i < r.transform.childCount; i++)
                {
                    var ch = r.transform.GetChild(i);
                    if (ch.name.StartsWith(Mark)) { have = ch; break; }
                }
                // Example: item 1234 with a flow definition gives want equal to Mark followed by
                // 1234.
                string want = flow == null || isShield ? null : Mark + itemId;
                if (want == null) { if (have != null) Object.Destroy(have.gameObject); continue; }
                // When the same item is already attached it is kept, so the half-second scan does
                // not respawn the effect.
                if (have != null && have.name == want) continue;
                // A flow built for a different item is destroyed before the new one is built.
                if (have != null) Object.Destroy(have.gameObject);
                Build(r.transform, want, flow);
            }
        }

        /// <summary>
        /// Scans the item's weapon effect definitions by index until DefAt returns null, and
        /// returns the first sprite whose dir is 1. The result, null included, is cached per id.
        /// </summary>
        static Dictionary<string, object> FlowDef(int itemId)
        {
            if (itemId == 0) return null;
            if (_defCache.TryGetValue(itemId, out var c)) return c;
            Dictionary<string, object> flow = null;
            var fx = FxLibrary.WeaponFx(itemId);
            // c_u 开头的是空包
            if (fx != null && !fx.StartsWith("c_u"))
            {
                // The loop has no bound and ends only when DefAt returns null.
                for (int i = 0; ; i++)
                {
                    var e = FxLibrary.DefAt(fx, i);
                    if (e == null) break;
                    // The first match wins, and later sprite emitters are ignored.
                    if (MiniJson.S(e, "kind") == "sprite" && N(e, "dir") == 1) { flow = e; Log($"{itemId}：{fx} 第 {i} 个发射器（贴图 {MiniJson.S(e, "tex")}）"); break; }
                }
            }
            // 英雄武器：没有合适的发射器就取第一个
            if (flow == null && fx != null && fx.StartsWith("e_u092"))
            {
                // The fallback takes index 0 whatever its kind. Unless that definition is itself a
                // dir-1 sprite, Build's flowIdx stays -1 and no emitter is fitted to the blade.
                flow = FxLibrary.DefAt(fx, 0);
                if (flow != null) Log($"{itemId}：{fx} 英雄武器外层");
            }
            _defCache[itemId] = flow;
            return flow;
        }

        /// <summary>
        /// Reads a numeric field. Missing, null, list and bool values give def; anything else goes
        /// through Convert.ToSingle, which throws on a non-numeric string.
        /// </summary>
        static float N(Dictionary<string, object> e, string k, float def = 0f)
        {
            if (e == null || !e.TryGetValue(k, out var v) || v == null || v is List<object> || v is bool) return def;
            return System.Convert.ToSingle(v);
        }

        /// <summary>
        /// Returns the field as a list, or null when it is missing or is not a list.
        /// </summary>
        static List<object> A(Dictionary<string, object> e, string k)
        {
            if (e == null || !e.TryGetValue(k, out var v)) return null;
            return v as List<object>;
        }

        /// <summary>
        /// Returns element i as a float, or def when i is past the end or the element is null or a
        /// nested list.
        /// </summary>
        static float F(List<object> l, int i, float def = 0f)
        {
            if (l == null || i >= l.Count || l[i] == null || l[i] is List<object>) return def;
            return System.Convert.ToSingle(l[i]);
        }

        /// <summary>
        /// Missing components read as 0, so a two-element list gives z equal to 0.
        /// </summary>
        static Vector3 V(List<object> l) => l != null ? new Vector3(F(l, 0), F(l, 1), F(l, 2)) : Vector3.zero;

        /// <summary>
        /// Reads entry i of a list-of-lists field as a Vector3. BladeIsY reads locBox entry 0 as
        /// the low corner and entry 1 as the high corner.
        /// </summary>
        static Vector3 V(Dictionary<string, object> e, string k, int i)
        {
            var l = A(e, k);
            if (l == null || i >= l.Count) return Vector3.zero;
            return V(l[i] as List<object>);
        }

        /// <summary>
        /// Spawns the item's whole effect under the weapon mesh and trims it. e must be the same
        /// object FlowDef returned, because the index search below compares by reference.
        /// </summary>
        static void Build(Transform weaponMesh, string name, Dictionary<string, object> e)
        {
            // The item id is recovered from the name, so the name must be Mark followed by a
            // decimal id, as Set builds it.
            var fxName = FxLibrary.WeaponFx(int.Parse(name.Substring(Mark.Length)));
            int flowIdx = -1;
            // Emitter tags carry only indices, so the definition's index is found by reference.
            // flowIdx stays -1 when e is not a dir-1 sprite.
            if (MiniJson.S(e, "kind") == "sprite" && N(e, "dir") == 1)
                for (int i = 0; ; i++)
                {
                    var x = FxLibrary.DefAt(fxName, i);
                    if (x == null) break;
                    if (ReferenceEquals(x, e)) { flowIdx = i; break; }
                }
            // The world pose passed here is replaced right after by reparenting and resetting the
            // local transform.
            var go = FxLibrary.Spawn(fxName, weaponMesh.position, weaponMesh.rotation, 1_000_000f, 1f, 1f);
            if (go == null) { Log($"{name}：{fxName} 建不出来"); return; }
            go.name = name;
            go.transform.SetParent(weaponMesh, false);
            go.transform.localPosition = Vector3.zero;
            // 特效沿 Y 铺开的就把 Y 转到武器的 Z 上
            go.transform.localRotation = BladeIsY(fxName) ? Quaternion.FromToRotation(Vector3.up, Vector3.forward) : Quaternion.identity;
            go.transform.localScale = Vector3.one;
            int kept = 0;
            // Includes inactive children. Each tag's Index points back at its definition in the
            // effect.
            foreach (var tag in go.GetComponentsInChildren<FxEmitterTag>(true))
            {
                var ed = FxLibrary.DefAt(fxName, tag.Index);
                var ps = tag.GetComponent<ParticleSystem>();
                var r = tag.GetComponent<ParticleSystemRenderer>();
                if (ed == null || ps == null || r == null) continue;
                var m = MiniJson.S(ed, "mesh");
                // 亮层（_brt/_glow）永远删
                if (m != null && (m.EndsWith("_brt") || m.EndsWith("_glow"))) { Object.Destroy(tag.gameObject); continue; }
                // 带亮层的底层也删
                bool ZMiss = m != null && !m.EndsWith("_brt") && !m.EndsWith("_glow") && (HasMesh(fxName, m + "_brt") || HasMesh(fxName, m + "_glow"));
                if (ZMiss) { Object.Destroy(tag.gameObject); continue; }
                // Emitters whose mesh name contains white_protect, in any case, or whose texture
                // is w_env_shine are dropped as well.
                if (m != null && (m.ToLowerInvariant().Contains("white_protect") || MiniJson.S(ed, "tex") == "w_env_shine")) { Object.Destroy(tag.gameObject); continue; }
                kept++;
                // Stopped and cleared so the edits below start with no live particles. The Play
                // call at the end restarts it.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local; // 跟着武器走
                // Hierarchy scaling makes particles follow the weapon transform's scale.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Mesh-rendered particles have their X start rotation, and their separate-axis X
                // rotation over lifetime, negated through Neg. Curve modes pass through unchanged.
                if (r.renderMode == ParticleSystemRenderMode.Mesh)
                {
                    if (main.startRotation3D) main.startRotationX = Neg(main.startRotationX);
                    var rol = ps.rotationOverLifetime;
                    if (rol.enabled && rol.separateAxes) rol.x = Neg(rol.x);
                }
                // 带 rev 的光云：轨道速度 Y/Z 对调
                if (ed.ContainsKey("rev"))
                {
                    var vol = ps.velocityOverLifetime;
                    var to = vol.orbitalY; vol.orbitalY = vol.orbitalZ; vol.orbitalZ = to;
                }
                // Horizontal billboards become the Plate quad with local alignment, so they turn
                // with the weapon instead of facing a fixed world direction.
                if (r.renderMode == ParticleSystemRenderMode.HorizontalBillboard) { r.renderMode = ParticleSystemRenderMode.Mesh; r.mesh = Plate(); r.alignment = ParticleSystemRenderSpace.Local; }
                // Only the chosen flow emitter is fitted and reshaped. When flowIdx is -1, no
                // emitter is.
                if (tag.Index == flowIdx)
                {
                    if (FitBlade) FitToBlade(weaponMesh, ps, name);
                    // 拉伸画法改成火焰片，长度按拉伸倍数
                    if (r.renderMode == ParticleSystemRenderMode.Stretch)
                    {
                        // Example: a start size of 0.2 to 0.4 with lengthScale 3 gives width 0.2
                        // to 0.4 and height 0.6 to 1.2. A lengthScale below 1 is raised to 1.
                        float w0 = main.startSize.mode == ParticleSystemCurveMode.TwoConstants ? main.startSize.constantMin : main.startSize.constant;
                        float w1 = main.startSize.mode == ParticleSystemCurveMode.TwoConstants ? main.startSize.constantMax : main.startSize.constant;
                        float flame = Mathf.Max(1f, r.lengthScale);
                        main.startSize3D = true;
                        main.startSizeX = new ParticleSystem.MinMaxCurve(w0, w1);
                        main.startSizeY = new ParticleSystem.MinMaxCurve(w0 * flame, w1 * flame);
                        main.startSizeZ = new ParticleSystem.MinMaxCurve(w0, w1);
                        // Rotations are zeroed and rotation over lifetime is disabled, so the
                        // flame mesh stays aligned with local +Y, the direction FitToBlade's
                        // velocity points along the blade.
                        main.startRotation3D = true;
                        main.startRotationX = 0f;
                        main.startRotationY = 0f;
                        main.startRotationZ = 0f;
                        var rot = ps.rotationOverLifetime;
                        rot.enabled = false;
                        r.renderMode = ParticleSystemRenderMode.Mesh;
                        r.mesh = Flame();
                        r.alignment = ParticleSystemRenderSpace.Local;
                    }
                    // 光云材质改成相加叠加
                    if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_AlphaMode") && r.sharedMaterial.GetFloat("_AlphaMode") > 0.5f)
                    {
                        var mat = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + "（叠亮）" };
                        mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                        mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                        mat.SetFloat("_AlphaMode", 0f);
                        r.sharedMaterial = mat;
                    }
                }
                // A pan value with at least two entries adds a FlowPan that scrolls by those UV
                // units per second.
                if (ed.TryGetValue("pan", out var pan) && pan is List<object> po && po.Count >= 2)
                    tag.gameObject.AddComponent<FlowPan>().Speed = new Vector2(F(po, 0), F(po, 1)); // 发射器自带的贴图推移
                ps.Play(true);
            }
            Log($"挂上 {name}：{fxName}，留 {kept} 个发射器（火＝第 {flowIdx} 个）");
            if (fxName.StartsWith("e_u092")) // 诊断：列出英雄武器特效的渲染器
            { var sb = new System.Text.StringBuilder(); foreach (var rr in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) sb.Append($" [{rr.name} {rr.renderMode} 网格{(rr.mesh != null ? rr.mesh.name : "无")} 材质{(rr.sharedMaterial != null && rr.sharedMaterial.mainTexture != null ? rr.sharedMaterial.mainTexture.name : "无")}]"); Log($"{fxName} 发射器：{sb}"); }
        }

        /// <summary>各发射器沿 Y 铺开的量不少于沿 Z 的，就算剑身在 Y 上。</summary>
        static bool BladeIsY(string fx)
        {
            // For each emitter, sums on Y and on Z the box extent, the absolute offset and half
            // the absolute sum of the two velocity entries. Example: one emitter with locBox y
            // from 0 to 10, z from 0 to 2, and no offset or velocity gives ly 10 and lz 2, so the
            // blade is on Y. Ties count as Y, which includes an effect with no definitions.
            float ly = 0f, lz = 0f;
            for (int i = 0; ; i++)
            {
                var e = FxLibrary.DefAt(fx, i);
                if (e == null) break;
                var lo = V(e, "locBox", 0); var hi = V(e, "locBox", 1);
                var off = V(A(e, "offset"));
                var v0 = V(e, "vel", 0); var v1 = V(e, "vel", 1);
                ly += Mathf.Abs(hi.y - lo.y) + Mathf.Abs(off.y) + Mathf.Abs(v0.y + v1.y) * .5f;
                lz += Mathf.Abs(hi.z - lo.z) + Mathf.Abs(off.z) + Mathf.Abs(v0.z + v1.z) * .5f;
            }
            return ly >= lz;
        }

        /// <summary>
        /// Flips the sign. For two constants, min and max swap so min stays below max; for example,
        /// 10..30 becomes -30..-10.
        /// </summary>
        static ParticleSystem.MinMaxCurve Neg(ParticleSystem.MinMaxCurve c)
        {
            if (c.mode == ParticleSystemCurveMode.Constant) return new ParticleSystem.MinMaxCurve(-c.constant);
            if (c.mode == ParticleSystemCurveMode.TwoConstants) return new ParticleSystem.MinMaxCurve(-c.constantMax, -c.constantMin);
            return c; // 曲线/两曲线不认，原样
        }

        /// <summary>
        /// Linear scan of the effect's definitions. Build calls it up to twice per emitter that
        /// reaches this check.
        /// </summary>
        static bool HasMesh(string fx, string mesh)
        {
            for (int i = 0; ; i++)
            {
                var e = FxLibrary.DefAt(fx, i);
                if (e == null) return false;
                if (MiniJson.S(e, "mesh") == mesh) return true;
            }
        }

        /// <summary>
        /// A unit quad in the XY plane centred on the origin. It is built once and shared by every
        /// converted horizontal billboard.
        /// </summary>
        static Mesh _plate;
        static Mesh Plate()
        {
            if (_plate != null) return _plate;
            var m = new Mesh { name = "光片" };
            m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            m.RecalculateNormals(); m.RecalculateBounds();
            return _plate = m;
        }

        /// <summary>
        /// Built once and shared by every flow emitter whose stretch mode is replaced.
        /// </summary>
        static Mesh _flame;
        /// <summary>火焰片：两片十字交叉的 1×1 薄片，底在 y=0，向 +Y 伸。</summary>
        static Mesh Flame()
        {
            if (_flame != null) return _flame;
            var m = new Mesh { name = "流光火焰片" };
            m.vertices = new[]
            {
                new Vector3(-.5f, 0, 0), new Vector3(.5f, 0, 0), new Vector3(-.5f, 1, 0), new Vector3(.5f, 1, 0), // 正面
                new Vector3(0, 0, -.5f), new Vector3(0, 0, .5f), new Vector3(0, 1, -.5f), new Vector3(0, 1, .5f), // 侧面
            };
            m.uv = new[]
            {
                new Vector2(0,0), new Vector2(1,0), new Vector2(0,1), new Vector2(1,1),
                new Vector2(0,0), new Vector2(1,0), new Vector2(0,1), new Vector2(1,1),
            };
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 6, 5, 5, 6, 7 };
            m.RecalculateNormals(); m.RecalculateBounds();
            return _flame = m;
        }

        /// <summary>发射区收进武器网格包围盒里 BladeFrom..BladeTo 那一段，粒子沿剑身按 FlowSpeed 流动。</summary>
        static void FitToBlade(Transform weaponMesh, ParticleSystem ps, string name)
        {
            // Without a mesh filter or mesh, the emitter keeps its own shape and velocity.
            var mf = weaponMesh.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            var b = mf.sharedMesh.bounds;
            // Blade length is the bounds' max z, so the band is measured from the mesh origin, not
            // from the box's low end. Example: max z 100 with BladeFrom -0.1 and BladeTo 0.1 gives
            // from -10 and to 10, a 20-unit band centred on the origin.
            float len = b.max.z;
            float from = len * BladeFrom;
            float to = len * BladeTo;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position =
                new Vector3(b.center.x, (from + to) * 0.5f, -b.center.y); // 绕 X 转 90 度，包围盒 YZ 落到发射局部 XZ
            // Each side is at least 0.1, so a zero-length band or a flat mesh still has an
            // emission volume.
            shape.scale = new Vector3(
                Mathf.Max(0.1f, b.size.x * Wrap), Mathf.Max(0.1f, to - from), Mathf.Max(0.1f, b.size.y * Wrap)); // Y＝光段长度
            shape.rotation = Vector3.zero;
            var vor = ps.velocityOverLifetime;
            vor.enabled = true;
            vor.space = ParticleSystemSimulationSpace.Local; // 剑绑局部坐标系，向上就是向剑尖
            vor.radial = 0f;
            vor.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Particles flow along local +Y at a speed between FlowSpeed.x and FlowSpeed.y. X, Z
            // and radial velocity are pinned to zero.
            vor.y = new ParticleSystem.MinMaxCurve(FlowSpeed.x, FlowSpeed.y);
            vor.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // 关掉发射器受力
            var fol2 = ps.forceOverLifetime;
            fol2.enabled = false;
        }
    }

    /// <summary>流光贴图按 Speed（每秒的 UV 偏移）滚动。</summary>
    public sealed class FlowPan : MonoBehaviour
    {
        /// <summary>
        /// UV offset per second along U and along V.
        /// </summary>
        public Vector2 Speed;
        ParticleSystemRenderer _r;
        /// <summary>
        /// Per-renderer overrides, so the shared material's own offset is never written.
        /// </summary>
        MaterialPropertyBlock _mpb;
        Vector4 _st;

        void Start()
        {
            _r = GetComponent<ParticleSystemRenderer>();
            _mpb = new MaterialPropertyBlock();
            var m = _r != null ? _r.sharedMaterial : null;
            // Materials without _MainTex_ST use the identity scale and offset 1, 1, 0, 0.
            _st = m != null && m.HasProperty("_MainTex_ST") ? m.GetVector("_MainTex_ST") : new Vector4(1, 1, 0, 0); // 保留材质原有的缩放和偏移
            // This changes the shared texture asset, so every other user of that texture also gets
            // Repeat wrapping.
            if (m != null && m.mainTexture != null) m.mainTexture.wrapMode = TextureWrapMode.Repeat; // 滚动要平铺
        }

        void Update()
        {
            if (_r == null) return;
            // Offsets are recomputed from absolute time and wrapped into 0..1. Example: Speed.x
            // 0.3 at t 5 gives 1.5, which wraps to 0.5 and is added to the base U offset.
            float t = Time.time;
            _r.GetPropertyBlock(_mpb);
            _mpb.SetVector("_MainTex_ST",
                new Vector4(_st.x, _st.y,
                    _st.z + Mathf.Repeat(Speed.x * t, 1f), _st.w + Mathf.Repeat(Speed.y * t, 1f))); // 在基础偏移（zw）上叠加
            _r.SetPropertyBlock(_mpb);
        }
    }
}
