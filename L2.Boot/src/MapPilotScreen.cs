/*
 * Boots a map test scene when the test mode is "map". Start reads the settings, sets up the
 * camera, sun, sky and fog, and creates the block streamer plus ambient-sound and music
 * components; both sound components register each block as the streamer reports it loaded or
 * warmed. Start then loads the home block at once and spawns the crowd, an optional player, the
 * name plates and the HUD. Each frame, Update measures FPS to step the display tier down, moves
 * the walking actors and regenerates HUD stats. When there is no player, Update also drives one of
 * three camera modes. OnGUI draws the debug text and the buttons, and every button rect it records
 * in _btns is then treated as "over UI" by the free camera and the player's input.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.UI.Hud;
using L2.World.Coords;
using L2.World.Map;
using L2.World.Render;
using Debug = UnityEngine.Debug;

namespace L2.Boot
{
    /// <summary>
    /// 地图试点——「地图」试点的成果接进来。
    /// 测试模式是 map 时自己启动；参数 map（块名，如 18_17）、center、crowd、quality、ring、soundscale、player。
    /// <para>· 地形和静态模型（房子、树等）按块载入，镜头走到哪载到哪；</para>
    /// <para>· 环境音：块载完就把声音点注册上，听得到的距离可用 soundscale 放大缩小；</para>
    /// <para>· 背景音乐：玩家走进哪片音乐区就放哪首；左上显示现在播哪首、玩家的世界坐标（x、y、z）；</para>
    /// <para>· 人群：原版／加细两种模型，一部分绕圈走；有玩家时带假数值的战斗画面；</para>
    /// <para>· 雾和天空：雾随画质档换远近，天空图载不到就用雾色当背景；</para>
    /// <para>· 画质档：帧偏低连续 3 秒会自己降一档（正在读地图时不算），换的时候雾一起变。</para>
    /// </summary>
    public sealed class MapPilotScreen : MonoBehaviour
    {
        /// <summary>
        /// Maps the race prefix of a rig file name to a display label; both lookups fall back to
        /// the raw race string when a key is missing.
        /// </summary>
        private static readonly Dictionary<string, string> RaceName = new Dictionary<string, string>
        {
            { "MFighter", "人类战士男" },
            { "FFighter", "人类战士女" },
            { "MMagic", "人类法师男" },
            { "FMagic", "人类法师女" },
            { "MElf", "精灵男" },
            { "FElf", "精灵女" },
            { "MDarkElf", "黑暗精灵男" },
            { "FDarkElf", "黑暗精灵女" },
            { "MOrc", "兽人战士男" },
            { "FOrc", "兽人战士女" },
            { "MShaman", "兽人法师男" },
            { "FShaman", "兽人法师女" },
            { "MDwarf", "矮人男" },
            { "FDwarf", "矮人女" },
            { "MKamael", "闇天使男" },
            { "FKamael", "闇天使女" },
        };

        /// <summary>
        /// Empty quick-slot entry: SetupHud shows it with a null name and zero cooldown, and
        /// UseSkill returns at once for it.
        /// </summary>
        private static readonly (string Name, float Cooldown, string[] Anims, bool NeedsTarget) null_skill =
            (null, 0f, null, false);

        // 快捷技能 12 格：名字、冷却秒数、动作候选、要不要先选目标
        private static readonly (string Name, float Cooldown, string[] Anims, bool NeedsTarget)[] PilotSkills =
        {
            ("普通攻击", 1.2f, new[] { "Atk01_1HS", "Atk01" }, true),
            ("强力一击", 4f, new[] { "SpAtk01_1HS", "SpAtk01", "Atk02_1HS", "Atk02" }, true),
            ("重击", 8f, new[] { "Atk03_1HS", "Atk03", "Atk02_1HS", "Atk02" }, true),
            ("战吼", 30f, new[] { "Cast", "Magic", "SpAtk01_1HS", "SpAtk01" }, false),
            ("治疗药水", 10f, null, false),
            ("回魔药水", 10f, null, false),
            ("冲刺", 20f, new[] { "Cast", "Magic" }, false),
            null_skill,
            null_skill,
            null_skill,
            null_skill,
            ("回城卷轴", 60f, new[] { "Cast", "Magic" }, false),
        };

        /// <summary>
        /// Caps both the plates NamePlates may show and the names the OnGUI fallback draws.
        /// </summary>
        private const int MaxNames = 15;

        private Camera _cam;
        private TerrainBlock _terrain;
        private WorldStreamer _world;
        private AmbientSounds _amb;
        private MusicZones _music;
        private PlayerPilot _player;
        /// <summary>
        /// Cross-camera mode flag and its distance from the crowd center; the distance wraps back
        /// to 0 past 30000.
        /// </summary>
        private bool _cross;
        private float _crossD;
        private CrowdLod _crowd;
        private NamePlates _plates;
        private HudView _hud;
        /// <summary>
        /// Orbit target of the free camera; also the music position when no player exists and no
        /// run/cross mode is active.
        /// </summary>
        private Vector3 _focus;
        /// <summary>
        /// Set once in Start and never moved; the crowd layout, the walkers' circles, the player
        /// spawn point and both scripted cameras are all placed relative to it.
        /// </summary>
        private Vector3 _crowdCenter;
        /// <summary>
        /// Run-toward-crowd mode: _runD is the current distance, and _runWait counts down the hold
        /// at the near end.
        /// </summary>
        private bool _run;
        private bool _pause;
        private float _runD;
        private float _runWait;
        /// <summary>
        /// FPS is sampled over windows of at least one second; _lowSecs counts consecutive low
        /// windows, and auto step-down is ignored until Time.time passes _calmUntil.
        /// </summary>
        private float _fps;
        private int _frames;
        private float _fpsT;
        private int _lowSecs;
        private float _calmUntil;
        private GUIStyle _style;
        private GUIStyle _name;
        private Light _sun;

        /// <summary>
        /// Default fog and background colour, replaced in Start by the terrain's fog colour when
        /// the terrain provides one.
        /// </summary>
        private Color FogColor = new Color(0.68235296f, 0.6745098f, 0.6431373f);
        private string _msg = "载入中…";
        private string _note = "";
        /// <summary>
        /// Only crowd actors are stored here; the player's plate is not, so Update never syncs its
        /// alpha and it can never become the selected plate.
        /// </summary>
        private readonly Dictionary<LodActor, NamePlates.Plate> _plateOf = new Dictionary<LodActor, NamePlates.Plate>();
        /// <summary>
        /// Fake target HP per crowd actor, created at 1000 on first selection or first hit.
        /// </summary>
        private readonly Dictionary<LodActor, float> _fakeHp = new Dictionary<LodActor, float>();
        private bool _debugText = true;
        private float _yaw = 30f;
        private float _pitch = 35f;
        private float _dist = 3500f;
        private bool _orbit = true;
        private bool _auto = true;
        /// <summary>
        /// Rebuilt on every OnGUI pass through R, then read by Update and by the player's
        /// IsOverButtons.
        /// </summary>
        private readonly List<Rect> _btns = new List<Rect>();
        private bool _shadows = true;
        private readonly List<LodActor> _nameOrder = new List<LodActor>();
        private readonly List<Rect> _nameRects = new List<Rect>();
        /// <summary>
        /// Default home in world coordinates; the "center" setting overrides it, and Start makes it
        /// the world origin.
        /// </summary>
        private float _homeX = -84318f;
        private float _homeY = 244579f;
        /// <summary>
        /// Each walker circles _crowdCenter; Angle is in radians and Speed in radians per second.
        /// </summary>
        private readonly List<(LodActor Actor, float Angle, float Radius, float Speed)> _walkers =
            new List<(LodActor Actor, float Angle, float Radius, float Speed)>();

        /// <summary>
        /// Runs once after the first scene loads; DontDestroyOnLoad keeps the pilot alive across
        /// later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoStart()
        {
            if (TestSettings.Mode != "map")
                return;
            GameObject go = new GameObject("地图试点");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<MapPilotScreen>();
        }

        /// <summary>
        /// The order matters: sound handlers are attached before the first block loads, and the
        /// crowd is spawned before the player because SpawnPlayer hands _crowd to PlayerPilot.
        /// </summary>
        private void Start()
        {
            Application.runInBackground = true;
            Dictionary<string, string> cfg = TestSettings.Read();
            // A missing "map" key leaves block null, and the block is then derived from the home
            // position further down.
            string block = cfg != null && cfg.TryGetValue("map", out string mb) ? mb : null;
            if (cfg != null && cfg.TryGetValue("center", out string cs))
            {
                // Expects "x,y"; if either part fails to parse, both defaults are kept, and any
                // parts after the second are ignored.
                string[] c = cs.Split(',');
                if (c.Length >= 2 && float.TryParse(c[0], out float hx) && float.TryParse(c[1], out float hy))
                {
                    _homeX = hx;
                    _homeY = hy;
                }
            }
            int crowd = 40;
            // Clamped to 0–200, so 500 becomes 200; an unparsable value keeps the default 40.
            if (cfg != null && cfg.TryGetValue("crowd", out string cr) && int.TryParse(cr, out int crN))
                crowd = Mathf.Clamp(crN, 0, 200);
            // 画质档：-quality 按档名选
            if (cfg != null && cfg.TryGetValue("quality", out string qv))
                for (int i = 0; i < DisplayTiers.All.Length; i++)
                    if (DisplayTiers.All[i].Name == qv) DisplayTiers.Set(i);

            if (string.IsNullOrEmpty(block))
                block = TerrainBlock.BlockOf(_homeX, _homeY);

            // Near clip 5 is in scene units, which here are large (the default orbit distance is
            // 3500).
            _cam = Camera.main != null ? Camera.main : new GameObject("Camera").AddComponent<Camera>();
            _cam.nearClipPlane = 5;
            RenderQuality.Apply(_cam);
            Light sun = Object.FindAnyObjectByType<Light>();
            if (sun == null)
            {
                sun = new GameObject("Sun").AddComponent<Light>();
                sun.type = LightType.Directional;
            }
            _sun = sun;
            // Taken from the existing light, so the shadow button label starts out matching the
            // scene.
            _shadows = sun.shadows != LightShadows.None;
            sun.transform.rotation = Quaternion.Euler(50f, 150f, 0f);
            sun.intensity = 1.0f;
            sun.color = new Color(1.0f, 0.96f, 0.88f);
            sun.shadowStrength = 0.45f;
            // A null result means no sky material was applied, so the solid fog-coloured
            // background below takes over.
            Material bg = SkyDome.Apply(TestSettings.ClientData, sun, _cam);
            if (bg == null)
            {
                // 天空图没载到的退路：背景用雾色
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = FogColor;
            }
            // 环境光：一个平的颜色，背光的一面也不至于全黑
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.42f, 0.44f, 0.48f);
            DisplayTiers.ApplyFog(_cam, FogColor);
            // Every tier change, manual or automatic, goes through OnTier; OnDestroy unsubscribes.
            DisplayTiers.Changed += OnTier;

            // Truncating the home to ints and making it the origin puts the home at Unity (0, y,
            // 0), which is why _focus uses x = z = 0.
            WorldCoords.SetOrigin((int)_homeX, (int)_homeY, 0);
            Stopwatch sw = Stopwatch.StartNew();
            int destRing = 1;   // 视距：本块加周围一圈；-ring 可改 0～2
            if (cfg != null && cfg.TryGetValue("ring", out string rg) && int.TryParse(rg, out int rgN))
                destRing = Mathf.Clamp(rgN, 0, 2);
            // The streamer's fields are all set before LoadNow so the first block is built with
            // this camera and sun.
            _world = new GameObject("地图块").AddComponent<WorldStreamer>();
            _world.ClientData = TestSettings.ClientData;
            _world.Cam = _cam;
            _world.Sun = _sun;
            _world.Ring = destRing;
            // 没有 AudioListener 就放一个在镜头上
            if (Object.FindAnyObjectByType<AudioListener>() == null)
                _cam.gameObject.AddComponent<AudioListener>();
            _amb = new GameObject("环境音").AddComponent<AmbientSounds>();
            _amb.ClientData = TestSettings.ClientData;
            _amb.Cam = _cam;
            // soundscale：听得到的距离按倍数放大缩小
            if (cfg != null && cfg.TryGetValue("soundscale", out string sc) && float.TryParse(sc, out float scf))
                _amb.RadiusScale = scf;
            _music = new GameObject("背景音乐").AddComponent<MusicZones>();
            _music.ClientData = TestSettings.ClientData;
            // Priority: the player's position; otherwise, in run or cross mode, 70 units below the
            // camera (both modes hold the camera 70 above the ground); otherwise the orbit focus.
            _music.PlayerPos = () => _player != null ? _player.transform.position
                                  : (_run || _cross ? _cam.transform.position - Vector3.up * 70f : _focus);
            // 块一载完就把它的声音点、音乐区注册上
            _world.OnLoaded += blk => { _amb.AddBlock(blk.Name); _music.AddBlock(blk.Name); };
            // 预热的块也一样注册
            _world.OnWarmed += n => { _amb.AddBlock(n); _music.AddBlock(n); };
            // A name such as "18_17" splits into block 18, 17; int.Parse throws if either part is
            // not a number.
            string[] xy = block.Split('_');
            WorldStreamer.Block b0 = _world.LoadNow(int.Parse(xy[0]), int.Parse(xy[1]));
            _terrain = b0.Terrain;
            // The counts logged here include the first block only because the OnLoaded handlers
            // were attached before LoadNow.
            Debug.Log($"[环境音] {block}：声音点 {_amb.Emitters} 个（听得到的距离＝原半径×{_amb.RadiusScale}）；" +
                      $"背景音乐区 {_music.Zones} 个");
            MapPlacer placer = b0.Placer;

            // Only a terrain that reports a colour replaces the default; the fog is then
            // re-applied with the new colour.
            if (_terrain?.FogColor is Color fc) { FogColor = fc; DisplayTiers.ApplyFog(_cam, FogColor); }

            long ms1 = sw.ElapsedMilliseconds;

            // Without terrain the height falls back to 0.
            float terrainY = _terrain?.HeightAt(_homeX, _homeY) ?? 0f;
            // 焦点放在世界坐标原点（SetOrigin 设的家）
            _focus = new Vector3(0f, terrainY, 0f);
            _crowdCenter = _focus;

            // Start gives up only when neither terrain nor placed models exist; _cam is already
            // set, so Update still runs the free camera over the empty scene.
            if (_terrain == null && placer == null)
            {
                _msg = $"找不到地图 {block}（ClientData/Terrain/{block}、ClientData/Maps/{block}.json）";
                Debug.LogError($"[地图试点] {_msg}");
                return;
            }

            // Zero crowd skips spawning entirely, so _crowd stays null and the crowd lines in
            // OnGUI are hidden.
            int crowdHook = crowd > 0 ? SpawnCrowd(crowd) : 0;
            if (cfg != null && cfg.TryGetValue("player", out string pl) && !string.IsNullOrEmpty(pl))
                SpawnPlayer(pl);
            SetupPlates();
            // The HUD exists only with a player; cfg is non-null here because the player came from
            // it.
            if (_player != null)
            {
                cfg.TryGetValue("player", out string pl2);
                SetupHud(pl2 ?? "");
            }

            long ms3 = sw.ElapsedMilliseconds;

            // ms1 is the home-block load time; ms3 - ms1 covers the crowd, the player and the
            // plates.
            _msg =
                $"地图 {block}：地形{(_terrain != null ? "有" : "没有")}；" +
                $"静态模型 {(placer != null ? placer.Placed : 0)} 个、" +
                $"{(placer != null ? placer.Prototypes : 0)} 种、失败 {(placer != null ? placer.Failed : 0)}（这块共 {ms1} 毫秒）；" +
                $"人群 {crowdHook} 人（{ms3 - ms1} 毫秒）；共 {ms3} 毫秒";
            Debug.Log($"[地图试点] {_msg}");

            // 给刚摆上的场景八秒安静，别把开场第一下打在改画质上
            _calmUntil = Time.time + 8f;
        }

        private void OnDestroy()
        {
            DisplayTiers.Changed -= OnTier;
        }

        /// <summary>
        /// Clearing _lowSecs and adding a 5 s calm window means a fresh tier is not judged by
        /// frames rendered before or during the switch.
        /// </summary>
        private void OnTier()
        {
            DisplayTiers.ApplyFog(_cam, FogColor);
            _calmUntil = Time.time + 5f;
            _lowSecs = 0;
            Debug.Log($"[地图试点] 画质换成「{DisplayTiers.Current.Name}」：雾 {DisplayTiers.Current.FogStart}～{DisplayTiers.Current.FogEnd}");
        }

        /// <summary>
        /// Each "*-绑骨.glb" rig becomes an original prototype, plus a fine "-加细.glb" variant when
        /// one exists; all prototypes sit under an inactive parent so they never render themselves.
        /// Returns the number of actors requested, or 0 when no prototype loaded.
        /// </summary>
        private int SpawnCrowd(int count)
        {
            string dir = Path.Combine(TestSettings.ClientData, "Animations");
            if (!Directory.Exists(dir))
            {
                _note = "找不到人物资料夹，人群不摆";
                return 0;
            }
            var protos = new List<(string Race, CharacterRig Fine, CharacterRig Orig)>();
            GameObject hidden = new GameObject("人物原型（不显示）");
            hidden.SetActive(false);
            // Sorted so the round-robin race order below is the same on every run.
            List<string> files = new List<string>(Directory.GetFiles(dir, "*-绑骨.glb"));
            files.Sort();
            foreach (string file in files)
            {
                string race = Path.GetFileName(file).Replace("-绑骨.glb", "");
                try
                {
                    CharacterRig orig = CharacterRig.Build(File.ReadAllBytes(file), race, null, null);
                    orig.transform.SetParent(hidden.transform, false);
                    CharacterRig fine = null;
                    string finePath = Path.Combine(dir, race + "-加细.glb");
                    if (File.Exists(finePath))
                    {
                        // The fine rig receives the original's clips, so both versions can play
                        // the same clip names.
                        fine = CharacterRig.Build(File.ReadAllBytes(finePath), race, null, orig.Clips);
                        fine.transform.SetParent(hidden.transform, false);
                    }
                    protos.Add((race, fine, orig));
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[地图试点] 人物 {race} 载入失败：{e.Message}");
                }
            }
            if (protos.Count == 0)
                return 0;

            GameObject root = new GameObject("人群");
            _crowd = root.AddComponent<CrowdLod>();
            _crowd.Cam = _cam;
            for (int n = 0; n < count; n++)
            {
                // Round-robin over prototypes: with 16 prototypes, actor n = 16 reuses prototype
                // 0. The label suffix is n + 1.
                var proto = protos[n % protos.Count];
                string label = (RaceName.TryGetValue(proto.Race, out string rn) ? rn : proto.Race) + " " + (n + 1);
                LodActor actor = _crowd.Add(root.transform, proto.Fine, proto.Orig, label);
                // 黄金角排开，越往后离中心越远
                float ang = n * 137.5f * Mathf.Deg2Rad;
                // Radius grows with the square root of n, so area per actor stays roughly even:
                // n=0 → 60, n=4 → 124, n=100 → 380.
                float rad = 60f + 32f * Mathf.Sqrt(n);
                Vector3 pos = _crowdCenter + new Vector3(Mathf.Sin(ang) * rad, 0f, Mathf.Cos(ang) * rad);
                // The world coordinates are needed for the height query; without a streamer height
                // the actor keeps the crowd center's height.
                WorldCoords.FromUnity(pos, out int wx, out int wy, out _);
                pos.y = _world?.HeightAt(wx, wy) ?? pos.y;
                actor.transform.position = pos;
                actor.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                // Every third actor walks (n = 0, 3, 6 …), so a crowd of 40 has 14 walkers.
                bool walks = n % 3 == 0;
                string clip = walks
                    ? proto.Orig.FindClip(new[] { "Walk_1HS", "Walk" })
                    : proto.Orig.FindClip(new[] { "Wait_1HS", "Wait" });
                if (clip != null)
                    actor.Play(clip, true, false, 0.15f);
                if (walks)
                    _walkers.Add((actor, ang, rad, 35f / Mathf.Max(30f, rad)));
                if (n == 0)
                    Debug.Log($"[地图试点] 人群复制检查：{label} 原版动作 {actor.Orig?.ClipNames.Count ?? 0} 个、加细版" +
                              (actor.Fine != null ? $"动作 {actor.Fine.ClipNames.Count} 个" : "没有"));
            }
            return count;
        }

        /// <summary>
        /// Plates are always created once Start gets this far, even with no crowd or player.
        /// </summary>
        private void SetupPlates()
        {
            _plates = new GameObject("名字牌").AddComponent<NamePlates>();
            _plates.Cam = _cam;
            _plates.MaxShown = MaxNames;
            if (_crowd != null)
                foreach (LodActor actor in _crowd.Actors)
                    _plateOf[actor] = _plates.Add(actor.transform, actor.Label, 62f);
            if (_player != null)
                _plates.Add(_player.transform, "TestHero1204", 62f).Color = new Color(0.75f, 0.95f, 1f);
        }

        private void SetupHud(string race)
        {
            _hud = new GameObject("战斗画面").AddComponent<HudView>();
            _hud.MyName = "TestHero1204";
            // The class label reuses the race name table, falling back to the raw setting.
            _hud.MyClass = RaceName.TryGetValue(race, out string rn) ? rn : race;
            _hud.MyLevel = 20;
            _hud.HpMax = _hud.Hp = 1200f;
            _hud.MpMax = _hud.Mp = 480f;
            _hud.CpMax = _hud.Cp = 900f;
            // All 12 slots are copied, including empty ones, so PilotSkills must hold at least 12
            // entries.
            for (int i = 0; i < 12; i++)
            {
                _hud.SlotName[i] = PilotSkills[i].Name;
                _hud.SlotCooldown[i] = PilotSkills[i].Cooldown;
            }
            _hud.OnSlot = UseSkill;
            _hud.OnClearTarget = () => _player.ClearTarget();
            _player.OnSelect = target =>
            {
                if (_plates != null)
                    _plates.Selected = target != null && _plateOf.TryGetValue(target, out NamePlates.Plate plate) ? plate : null;
                _hud.HasTarget = target != null;
                if (target == null)
                    return;
                // An existing fake HP is kept, so reselecting a damaged actor shows its remaining
                // HP.
                if (!_fakeHp.ContainsKey(target))
                    _fakeHp[target] = 1000f;
                _hud.TargetName = target.Label;
                _hud.TargetHpMax = 1000f;
                _hud.TargetHp = _fakeHp[target];
                _hud.TargetIsMonster = false;
                Debug.Log($"[界面试点] 目标：{target.Label}");
            };
            Debug.Log("[界面试点] 战斗画面：血／魔／CP 条、目标框、快捷技能 12 格（数值是试点假的，不接服务器）；电脑上数字键 1～6、Shift＋1～6 也能放");
        }

        /// <summary>
        /// Checks run in order: empty slot or no player, cooldown, a required target, then range
        /// (400 units). The cooldown starts only after every check passes, so a refused press costs
        /// nothing.
        /// </summary>
        private void UseSkill(int i)
        {
            var skill = PilotSkills[i];
            if (skill.Name == null || _player == null)
                return;
            if (!_hud.Ready(i))
            {
                _note = $"「{skill.Name}」还在冷却";
                return;
            }
            LodActor target = _player.Selected;
            if (skill.NeedsTarget && target == null)
            {
                _note = $"「{skill.Name}」要先选目标（单击一个人）";
                return;
            }
            if (skill.NeedsTarget && target != null)
            {
                float far = Vector3.Distance(target.transform.position, _player.transform.position);
                if (far > 400f)
                {
                    _note = $"「{skill.Name}」：目标太远（{far:0}），先双击跑过去";
                    return;
                }
            }
            _hud.StartCooldown(i);
            if (skill.Anims != null)
                _player.Act(skill.Anims);
            if (skill.NeedsTarget && target != null)
            {
                // Damage is chosen by slot index: slot 0 deals 40, slot 1 deals 110, any other
                // targeted slot 180. A fresh 1000 HP target drops to 890 after slot 1.
                float damage = i == 0 ? 40f : i == 1 ? 110f : 180f;
                float hp = Mathf.Max(0f, (_fakeHp.TryGetValue(target, out float old) ? old : 1000f) - damage);
                _fakeHp[target] = hp;
                _hud.TargetHp = hp;
                // 假血打光了就回满，好一直打
                if (hp <= 0f)
                    _fakeHp[target] = 1000f;
            }
            // Potions are recognised by name and capped at max: HP 1000 + 300 gives 1200 when the
            // max is 1200.
            if (skill.Name == "治疗药水")
                _hud.Hp = Mathf.Min(_hud.HpMax, _hud.Hp + 300f);
            if (skill.Name == "回魔药水")
                _hud.Mp = Mathf.Min(_hud.MpMax, _hud.Mp + 150f);
            // Slots 1 and 2 cost 20 MP and slot 3 costs 40, floored at 0.
            if (i == 1 || i == 2 || i == 3)
                _hud.Mp = Mathf.Max(0f, _hud.Mp - (i == 3 ? 40 : 20));
            bool onTarget = target != null && skill.NeedsTarget;
            _note = $"放了「{skill.Name}」" + (onTarget ? " → " + target.Label : "");
            Debug.Log($"[界面试点] 第 {i + 1} 格「{skill.Name}」" +
                      (onTarget ? $" → {target.Label}（假血 {_fakeHp[target]:0}）" : ""));
        }

        /// <summary>
        /// Prefers the fine model and falls back to the original rig; if neither exists, _player
        /// stays null, so Start skips the HUD and Update keeps the free camera.
        /// </summary>
        private void SpawnPlayer(string race)
        {
            string dir = Path.Combine(TestSettings.ClientData, "Animations");
            string path = Path.Combine(dir, race + "-加细.glb");
            if (!File.Exists(path))
                path = Path.Combine(dir, race + "-绑骨.glb");
            if (!File.Exists(path))
            {
                _note = "找不到玩家模型 " + race;
                Debug.LogWarning("[操作试点] " + _note);
                return;
            }
            CharacterRig rig = CharacterRig.Build(File.ReadAllBytes(path), race, null, null);
            GameObject go = new GameObject("玩家 " + race);
            rig.transform.SetParent(go.transform, false);
            // Same spot the "回中心" button returns to: 300 units toward -z from the crowd center,
            // snapped to the ground when a height exists.
            go.transform.position = _crowdCenter + new Vector3(0f, 0f, -300f);
            WorldCoords.FromUnity(go.transform.position, out int wx, out int wy, out _);
            float? ground = _world?.HeightAt(wx, wy);
            if (ground.HasValue)
                go.transform.position = new Vector3(go.transform.position.x, ground.Value, go.transform.position.z);
            _player = go.AddComponent<PlayerPilot>();
            _player.Cam = _cam;
            _player.World = _world;
            _player.Crowd = _crowd;
            _player.Rig = rig;
            // Uses the rects from the latest OnGUI pass plus the HUD's rects, so touches on any
            // drawn button do not steer the player.
            _player.IsOverButtons = p =>
            {
                foreach (Rect r in _btns)
                    if (r.Contains(p)) return true;
                if (_hud != null)
                    foreach (Rect r in _hud.Rects)
                        if (r.Contains(p)) return true;
                return false;
            };
            // Init is called only after Cam, World, Crowd and Rig are assigned.
            _player.Init();
            _orbit = false;
            Debug.Log($"[操作试点] 玩家 {race}（{Path.GetFileName(path)}）：左半屏拖＝跑、右半屏拖＝转视角（可抬头）、双击地面＝跑过去、双击人＝跑到面前；电脑上 WASD 也能跑");
        }

        private void Update()
        {
            if (_cam == null)
                return;
            _frames++;
            _fpsT += Time.unscaledDeltaTime;
            if (_fpsT >= 1f)
            {
                // FPS is frames over the real elapsed time of the window, e.g. 50 frames in 1.02 s
                // gives 49.
                _fps = _frames / _fpsT;
                _frames = 0;
                _fpsT = 0f;
                // 正在读地图的时候帧低不算数
                if (_world != null && _world.Busy)
                    _calmUntil = Time.time + 3f;
                if (_auto && Time.time > _calmUntil)
                {
                    // Only consecutive windows below 24 FPS count; one good window resets the
                    // count. After three low windows the counter resets whether or not StepDown
                    // reports a change.
                    _lowSecs = _fps < 24f ? _lowSecs + 1 : 0;
                    if (_lowSecs >= 3)
                    {
                        _lowSecs = 0;
                        if (DisplayTiers.StepDown())
                        {
                            _note = $"帧数偏低（{_fps:0}），自动降到「{DisplayTiers.Current.Name}」";
                            Debug.Log("[地图试点] " + _note);
                        }
                    }
                }
            }

            for (int k = 0; k < _walkers.Count; k++)
            {
                var w = _walkers[k];
                w.Angle += w.Speed * Time.deltaTime;
                // The tuple is a copy, so the advanced angle has to be written back into the list.
                _walkers[k] = w;
                // Position is (sin, cos)·radius around the center; the facing (cos, 0, -sin) is
                // the derivative of that path, so walkers face along their direction of travel.
                Vector3 pos = _crowdCenter + new Vector3(Mathf.Sin(w.Angle) * w.Radius, 0f, Mathf.Cos(w.Angle) * w.Radius);
                WorldCoords.FromUnity(pos, out int wx, out int wy, out _);
                pos.y = _world?.HeightAt(wx, wy) ?? pos.y;
                w.Actor.transform.position = pos;
                w.Actor.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(w.Angle), 0f, -Mathf.Sin(w.Angle)));
            }

            foreach (KeyValuePair<LodActor, NamePlates.Plate> kv in _plateOf)
                kv.Value.Alpha = kv.Key.NameAlpha;

            if (_hud != null)
            {
                // Regeneration per second: CP 6, HP 4, MP 2.
                _hud.Cp = Mathf.Min(_hud.CpMax, _hud.Cp + 6f * Time.deltaTime);
                _hud.Hp = Mathf.Min(_hud.HpMax, _hud.Hp + 4f * Time.deltaTime);
                _hud.Mp = Mathf.Min(_hud.MpMax, _hud.Mp + 2f * Time.deltaTime);
                // Escape is ignored on Android, where the back key presumably maps to Escape.
                if (!AndroidBackKey.OnAndroid && Input.GetKeyDown(KeyCode.Escape))
                    _player.ClearTarget();
            }

            // With a player, PlayerPilot handles the camera, so none of the camera modes below
            // run.
            if (_player != null)
                return;
            if (_run)
            {
                RunCamera();
                return;
            }
            if (_cross)
            {
                CrossCamera();
                return;
            }

            Vector2 mouse = Input.mousePosition;
            // Flipped to GUI coordinates (origin at top left) so the point can be tested against
            // the button rects.
            mouse.y = Screen.height - mouse.y;
            bool overBtn = false;
            foreach (Rect r in _btns)
                if (r.Contains(mouse)) overBtn = true;
            if (_orbit)
                _yaw += Time.deltaTime * 6f;
            if (Input.GetMouseButton(0) && !overBtn)
            {
                _yaw += Input.GetAxis("Mouse X") * 4f;
                // Pitch stays between 2° and 85°, so the camera never goes level with or under the
                // focus.
                _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * 3f, 2f, 85f);
            }
            if (Input.touchCount == 2)
            {
                Touch t0 = Input.GetTouch(0);
                Touch t1 = Input.GetTouch(1);
                float before = ((t0.position - t0.deltaPosition) - (t1.position - t1.deltaPosition)).magnitude;
                float now = (t0.position - t1.position).magnitude;
                // Spreading the fingers makes now > before and shortens the distance: before 200,
                // now 250 gives 0.8× the distance. Max(1) avoids dividing by zero.
                _dist = Mathf.Clamp(_dist * before / Mathf.Max(1f, now), 80f, 20000f);
            }
            // Each wheel step of +1 moves 10% closer; the distance is kept within 80–20000.
            _dist = Mathf.Clamp(_dist * (1f - Input.mouseScrollDelta.y * 0.1f), 80f, 20000f);

            Quaternion rot = Quaternion.Euler(_pitch, _yaw, 0f);
            Vector3 fwd = rot * Vector3.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Right is fwd rotated 90° on the ground plane: fwd (0,0,1) gives (1,0,0).
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            // Pan speed is 0.6× the distance per second, so panning is faster when zoomed out.
            float step = _dist * 0.6f * Time.deltaTime;
            float hIn = Input.GetAxisRaw("Horizontal");
            float vIn = Input.GetAxisRaw("Vertical");
            _focus += (fwd * vIn + right * hIn) * step;
            if (Input.GetKey(KeyCode.E))
                _focus.y += step;
            if (Input.GetKey(KeyCode.Q))
                _focus.y -= step;
            // The ground clamp applies only on frames with horizontal input, so Q alone can lower
            // the focus below the ground.
            if (_world != null && (hIn != 0f || vIn != 0f))
            {
                WorldCoords.FromUnity(_focus, out int fx, out int fy, out _);
                float? ground = _world.HeightAt(fx, fy);
                if (ground.HasValue)
                    _focus.y = Mathf.Max(_focus.y, ground.Value);
            }
            // The camera sits _dist back along its view direction and looks at the focus.
            _cam.transform.position = _focus - rot * Vector3.forward * _dist;
            _cam.transform.LookAt(_focus);
        }

        /// <summary>
        /// Loops an approach: start just past the fog end (FogEnd × 1.05), close in at 320 units/s
        /// down to 120, hold 3 s, then jump back out. With FogEnd 6000 that is 6300 → 120 in about
        /// 19.3 s.
        /// </summary>
        private void RunCamera()
        {
            float start = DisplayTiers.Current.FogEnd * 1.05f;
            if (!_pause)
            {
                if (_runWait > 0f)
                {
                    _runWait -= Time.deltaTime;
                    if (_runWait <= 0f)
                        _runD = start;
                }
                else
                {
                    _runD -= 320f * Time.deltaTime;
                    if (_runD <= 120f)
                    {
                        _runD = 120f;
                        _runWait = 3f;
                    }
                }
            }
            Vector3 back = Quaternion.Euler(0f, _yaw, 0f) * Vector3.back;
            Vector3 pos = _crowdCenter + back * _runD;
            WorldCoords.FromUnity(pos, out int wx, out int wy, out _);
            // Without a height the camera rides 70 above the crowd center's height.
            float ground = _world?.HeightAt(wx, wy) ?? _crowdCenter.y;
            pos.y = ground + 70f;
            _cam.transform.position = pos;
            _cam.transform.LookAt(_crowdCenter + Vector3.up * 40f);
        }

        private string Cnt(string k)
        {
            // Callers check _crowd for null first; a category with no entry shows "0".
            return _crowd.Counts.TryGetValue(k, out int n) ? n.ToString() : "0";
        }

        /// <summary>
        /// The argument is a slot position, not the call order. Width is min(max(96, W/10.5),
        /// (W-12)/cols - 8), with the second term using integer division. At 1920 wide with 9
        /// columns: min(182.9, 212-8=204) = 182.9. Adding the rect to _btns is what makes the
        /// button block camera drags.
        /// </summary>
        private Rect R(int i)
        {
            int cols = _player != null ? 5 : 9;
            float w = Mathf.Min(Mathf.Max(96f, Screen.width / 10.5f), (Screen.width - 12) / cols - 8);
            float h = Mathf.Max(46f, Screen.height / 15f);
            Rect r = new Rect(12f + i * (w + 8f), Screen.height - h - 20f, w, h);
            _btns.Add(r);
            return r;
        }

        private void CrossCamera()
        {
            if (!_pause)
                _crossD += 900f * Time.deltaTime;
            if (_crossD > 30000f)
                _crossD = 0f;
            Vector3 dir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            Vector3 pos = _crowdCenter + dir * _crossD;
            WorldCoords.FromUnity(pos, out int wx, out int wy, out _);
            float? ground = _world?.HeightAt(wx, wy);
            // Where no height is known, the camera keeps its current height.
            pos.y = (ground ?? _cam.transform.position.y - 70f) + 70f;
            _cam.transform.position = pos;
            // Looks along the travel direction, tilted slightly down.
            _cam.transform.rotation = Quaternion.LookRotation(dir + Vector3.down * 0.08f);
        }

        private void OnGUI()
        {
            // Styles are built lazily here because GUI.skin can only be read inside OnGUI; at 1080
            // pixels high the fonts are 27 and 18.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(14, Screen.height / 40), wordWrap = true };
                _name = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(11, Screen.height / 60), alignment = TextAnchor.MiddleCenter };
            }

            // 没有名字牌时自己画名字：近的先画，重叠的不画
            if (_crowd != null && _cam != null && _plates == null)
            {
                Color oldColor = GUI.color;
                _nameOrder.Clear();
                _nameRects.Clear();
                foreach (LodActor actor in _crowd.Actors)
                    if (actor.NameAlpha > 0.01f)
                        _nameOrder.Add(actor);
                _nameOrder.Sort((x, y) => x.Distance.CompareTo(y.Distance));
                foreach (LodActor actor in _nameOrder)
                {
                    if (_nameRects.Count >= MaxNames)
                        break;
                    // Anchored 58 units above the actor's feet; a point behind the camera (z ≤ 0)
                    // is skipped.
                    Vector3 sp = _cam.WorldToScreenPoint(actor.transform.position + Vector3.up * 58f);
                    if (sp.z <= 0f)
                        continue;
                    // Width is a rough estimate of one font size per character plus one.
                    float w = _name.fontSize * (actor.Label.Length + 1);
                    float h = _name.fontSize * 1.5f;
                    Rect r = new Rect(sp.x - w / 2f, Screen.height - sp.y - h / 2f, w, h);
                    bool overlaps = false;
                    foreach (Rect other in _nameRects)
                    {
                        if (other.Overlaps(r))
                        {
                            overlaps = true;
                            break;
                        }
                    }
                    if (overlaps)
                        continue;
                    _nameRects.Add(r);
                    GUI.color = new Color(1f, 1f, 1f, actor.NameAlpha);
                    GUI.Label(r, actor.Label, _name);
                }
                // GUI.color is restored so the tint does not leak into the debug text and buttons.
                GUI.color = oldColor;
            }

            TierSet tier = DisplayTiers.Current;
            string info = $"画质「{tier.Name}」 雾 {tier.FogStart:0}～{tier.FogEnd:0}\u3000FPS {_fps:0}";
            if (_world != null)
            {
                int on3D = 0;
                int hidden = 0;
                // Sums the real-model and hidden counts across every loaded block.
                foreach (WorldStreamer.Block blk in _world.Loaded.Values)
                {
                    if (blk.Lod != null)
                    {
                        on3D += blk.Lod.On3D;
                        hidden += blk.Lod.Hidden;
                    }
                }
                info += $"\n房子／树：真模型 {on3D}、没画 {hidden}";
                WorldCoords.FromUnity(_cam.transform.position, out int cx, out int cy, out _);
                info += $"\n镜头在 {WorldStreamer.Name(WorldStreamer.BlockX(cx), WorldStreamer.BlockY(cy))}；" +
                        $"已载入 {string.Join("、", _world.Loaded.Keys)}；最近载入 {_world.LastLoad}" +
                        $"（共 {_world.LastLoadMs} 毫秒、最长一帧 {_world.LastSliceMs} 毫秒）";
            }
            if (_crowd != null)
                info += "\n人群：加细 " + Cnt("加细") + "、原版 " + Cnt("原版") + "、剪影 " + Cnt("剪影") +
                        "、只名字 " + Cnt("只名字") + "、不显示 " + Cnt("不显示");
            if (_music != null)
            {
                WorldCoords.FromUnity(_music.PlayerPos(), out int px, out int py, out int pz);
                info += $"\n背景音乐：{_music.Now}（音乐区 {_music.Zones} 个、缺 {_music.Missing.Count} 首）\u3000玩家位置 x {px}、y {py}、z {pz}";
            }
            if (_amb != null)
                info += $"\n环境音：声音点 {_amb.Emitters}、正在响 {_amb.Playing}、已读 {_amb.ClipsLoaded} 种、缺 {_amb.Missing.Count} 种";
            if (_player != null)
                info += $"\n玩家：{_player.Status}\u3000视角 左右 {_player.Yaw % 360f:0}°、上下 {_player.Pitch:0}°（负的＝抬头）";
            if (_run)
                info += $"\n跑向人群：离人群 {_runD:0}";
            if (_cross)
                info += $"\n跑过边界：离中心 {_crossD:0}";
            if (_note != "")
                info += "\n" + _note;
            if (_plates != null)
                info += $"\n名字牌：画了 {_plates.Shown} 个（会被房子挡）";
            if (_debugText)
                GUI.Label(new Rect(20f, 15f, Screen.width - 40, Screen.height / 3f), "地图试点\u3000" + _msg + "\n" + info, _style);

            // Cleared before the buttons are redrawn, so _btns always holds exactly the buttons of
            // this pass.
            _btns.Clear();
            // Player mode shows five buttons in slots 0–4 and returns before the free-camera
            // buttons.
            if (_player != null)
            {
                if (GUI.Button(R(0), "回中心"))
                {
                    Vector3 home = _crowdCenter + new Vector3(0f, 0f, -300f);
                    WorldCoords.FromUnity(home, out int hx, out int hy, out _);
                    float? ground = _world?.HeightAt(hx, hy);
                    if (ground.HasValue)
                        home.y = ground.Value;
                    _player.transform.position = home;
                }
                if (GUI.Button(R(1), _shadows ? "关影子" : "开影子"))
                {
                    _shadows = !_shadows;
                    if (_sun != null)
                        _sun.shadows = _shadows ? LightShadows.Soft : LightShadows.None;
                }
                if (GUI.Button(R(2), "画质：" + tier.Name))
                {
                    DisplayTiers.Cycle();
                    _note = "";
                }
                if (GUI.Button(R(3), _auto ? "自动降档：开" : "自动降档：关"))
                    _auto = !_auto;
                if (GUI.Button(R(4), _debugText ? "调试字：开" : "调试字：关"))
                    _debugText = !_debugText;
                return;
            }

            if (GUI.Button(R(0), _orbit ? "停止绕圈" : "开始绕圈"))
                _orbit = !_orbit;
            // Recentring stops run mode but leaves cross mode running.
            if (GUI.Button(R(1), "回中心"))
            {
                _run = false;
                _focus = _crowdCenter;
                _dist = 3500f;
                _pitch = 35f;
            }
            if (GUI.Button(R(2), _shadows ? "关影子" : "开影子"))
            {
                _shadows = !_shadows;
                if (_sun != null)
                    _sun.shadows = _shadows ? LightShadows.Soft : LightShadows.None;
            }
            if (GUI.Button(R(3), "画质：" + tier.Name))
            {
                DisplayTiers.Cycle();
                _note = "";
            }
            if (GUI.Button(R(4), _auto ? "自动降档：开" : "自动降档：关"))
                _auto = !_auto;
            // Slot 8 is drawn before slots 5–7, so the button bar order follows the slot numbers,
            // not the call order.
            if (GUI.Button(R(8), _cross ? "停止跑过边界" : "跑过边界"))
            {
                _cross = !_cross;
                _crossD = 0f;
                _pause = false;
                _run = false;
                _orbit = false;
            }
            if (GUI.Button(R(5), _run ? "停止跑" : "跑向人群"))
            {
                _run = !_run;
                _cross = false;
                _pause = false;
                // Each start restarts the approach from just past the current tier's fog end.
                _runD = DisplayTiers.Current.FogEnd * 1.05f;
                _runWait = 0f;
                _orbit = false;
            }
            // The pause button exists only during run or cross; otherwise slot 7 stays an empty
            // gap.
            if (_run || _cross)
            {
                if (GUI.Button(R(7), _pause ? "继续跑" : "暂停"))
                    _pause = !_pause;
            }
            if (GUI.Button(R(6), "换方向"))
            {
                // Turns the scripted path by 45° and restarts it: cross from the center, run from
                // the far end.
                _yaw += 45f;
                _crossD = 0f;
                if (_run)
                {
                    _runD = DisplayTiers.Current.FogEnd * 1.05f;
                    _runWait = 0f;
                }
            }
        }
    }
}
