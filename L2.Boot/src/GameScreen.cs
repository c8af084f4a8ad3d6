/*
 * Runs the game client's boot sequence: load settings, point the data loaders at the client data
 * folders, set up the camera and sun, then either go straight to login or first download content.
 * It auto-creates itself after the first scene loads when the test mode is "game". Start reads
 * optional config keys over the built-in defaults and creates a ContentUpdater. When one exists,
 * the step becomes Download and the updater coroutine runs. DownloadGui, or LauncherGui on desktop
 * players, shows progress until the updater is Ready. LaunchGame then takes the server address
 * from the updater unless config gave a host, restores the normal window, and moves the step to
 * Login.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.Actor.Effects;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.Net.Game;
using L2.Net.Login;
using L2.State;
using L2.State.Recipe;
using L2.State.Shortcuts;
using L2.UI.Windows;
using L2.UI.Hud;
using L2.UI.NpcDialog;
using L2.UI.Common;
using L2.World.Map;
using L2.World.Render;
using L2.Data.L2text;

namespace L2.Boot
{
    /// <summary>
    /// 游戏界面 — 龙鳞炫章（金黑）的登录、角色和装备。
    /// </summary>
    public sealed partial class GameScreen : MonoBehaviour
    {
        /// <summary>
        /// Start changes this to Download only when a ContentUpdater was created, and LaunchGame
        /// sets it back to Login once content is ready.
        /// </summary>
        private Step _step = Step.Login;
        /// <summary>
        /// Config keys host, account and password override these defaults in Start, and an empty
        /// account is reset to the default afterwards.
        /// </summary>
        private string _host = "127.0.0.1", _account = "TestHero1204", _password = "";
        private string _status = "";
        private string _offline;
        /// <summary>
        /// Stays zero unless the config "port" key parses as an integer or the updater later
        /// supplies a positive port in LaunchGame.
        /// </summary>
        private int _port;
        private int _serverPick;                        // 选服下标（配置 server 键）
        private List<ServerEntry> _servers;
        private LoginClient _login;
        private GameClient _game;
        private GameSession _s;

        private bool _tearing;

        private Camera _cam;
        private Light _sun;
        private GameObject _stage;
        private readonly List<GameObject> _made = new List<GameObject>();

        // 角色选择预览
        private CharacterRig _preview;
        private string _previewKey = "";
        private LobbyView _lobby;
        private bool _lobbyTried;
        private int _sel;
        // 角色创建：种族 性别 职业 发型 发色 脸型 姓名
        private int _cRace, _cSex, _cType, _cHair, _cColor, _cFace;
        private string _cName = "";
        private bool _confirmDelete;
        private CreateLobby _create;
        private bool _createTried;
        private bool _cPicked;
        private string _cDrop = "";
        private Vector2 _bagScroll;     // 背包滚动位置
        private float _bagDragY = -1;   // 背包手指拖动
        /// <summary>
        /// Static tri-state cache: -1 means the config has not been read yet, and EditorLauncher
        /// then stores 1 or 0. Being static, the value outlives this component.
        /// </summary>
        private static int _edLauncher = -1;   // 编辑器是否按启动器走（launcher 配置键），缓存读一次

        // 场景
        private WorldStreamer _world;
        private CrowdLod _crowd;
        private ActorDirector _dir;
        private NamePlates _plates;
        private HudView _hud;
        private NpcDialogView _dlg;
        private GameControls _ctl;
        private bool _actorsInitialized;
        private AmbientSounds _amb;
        private MusicZones _music;
        private VehicleView _vehicles;
        private readonly Dictionary<int, NamePlates.Plate> _plateOf = new Dictionary<int, NamePlates.Plate>();
        private readonly List<string> _chat = new List<string>();
        private Color _fog = new Color(0.72f, 0.75f, 0.8f);

        private bool _showBag;
        private bool _showDebug;
        private string _chatIn = "";
        private bool _chatFocused;

        // UI 窗口
        private readonly StatusWnd _stWnd = new StatusWnd();
        private readonly InventoryWnd _invWnd = new InventoryWnd();
        private readonly MenuBar _menu = new MenuBar();
        private readonly ShortcutBar _bar = new ShortcutBar();
        private readonly ChatWnd _chatWnd = new ChatWnd();
        private readonly SkillWnd _skWnd = new SkillWnd();
        private readonly SkillEnchantWnd _enWnd = new SkillEnchantWnd();
        private readonly ActionWnd _actWnd = new ActionWnd();
        private readonly SystemMenuWnd _sysWnd = new SystemMenuWnd();
        private readonly PartyWnd _partyWnd = new PartyWnd();
        private readonly PetWnd _petWnd = new PetWnd();
        private readonly InviteBox _invite = new InviteBox();
        private readonly QuestWnd _questWnd = new QuestWnd();
        private readonly PrivateStoreWnd _psWnd = new PrivateStoreWnd();
        private readonly NpcShopWnd _shopWnd = new NpcShopWnd();
        private readonly MultiSellWnd _msWnd = new MultiSellWnd();
        private readonly MyStoreWnd _myStoreWnd = new MyStoreWnd();
        private readonly TradeWnd _tradeWnd = new TradeWnd();
        private readonly WarehouseWnd _whWnd = new WarehouseWnd();
        private readonly ClanWnd _clanWnd = new ClanWnd();
        private readonly MapWnd _mapWnd = new MapWnd();
        private readonly RestartWnd _restartWnd = new RestartWnd();
        private readonly ConfirmBox _confirm = new ConfirmBox();
        private readonly ItemEnchantWnd _ieWnd = new ItemEnchantWnd();
        private readonly CastBar _castBar = new CastBar();
        private readonly ScreenMsg _scrMsg = new ScreenMsg();
        private readonly ItemOpsWnd _itemOps = new ItemOpsWnd();
        private readonly EtcStatusIcons _etcIcons = new EtcStatusIcons();
        private int _invSelObj;
        private readonly HennaWnd _hennaWnd = new HennaWnd();
        private readonly RecipeWnd _recipeWnd = new RecipeWnd();
        private readonly FriendWnd _friendWnd = new FriendWnd();
        private readonly ExtraUi _extra = new ExtraUi();
        private readonly MacroWnd _macroWnd = new MacroWnd();
        private readonly PartyMatchWnd _pmWnd = new PartyMatchWnd();
        private readonly PetitionWnd _ptnWnd = new PetitionWnd();
        private readonly MallWnd _mallWnd = new MallWnd();
        private readonly BoardWnd _boardWnd = new BoardWnd();
        private readonly RefineWnd _refWnd = new RefineWnd();
        private readonly AttributeWnd _attrWnd = new AttributeWnd();
        private readonly PremiumWnd _premWnd = new PremiumWnd();
        private readonly PetInvPanel _petInv = new PetInvPanel();
        private readonly DuelWnd _duelWnd = new DuelWnd();
        private readonly FishWnd _fishWnd = new FishWnd();
        private readonly OlympiadWnd _olyWnd = new OlympiadWnd();
        private readonly SiegeWnd _siegeWnd = new SiegeWnd();
        private readonly FreightWnd _freightWnd = new FreightWnd();
        private readonly PreviewWnd _previewWnd = new PreviewWnd();
        private readonly AuctionWnd _auctionWnd = new AuctionWnd();
        private readonly ManorSettingWnd _manorSetWnd = new ManorSettingWnd();
        private readonly ManorWnd _manorWnd = new ManorWnd();
        private readonly UiTimerHud _timerHud = new UiTimerHud();
        private readonly WorldEventsHud _evHud = new WorldEventsHud();
        private readonly AcquireSkillWnd _learnWnd = new AcquireSkillWnd();
        private readonly BookmarkWnd _bmWnd = new BookmarkWnd();
        private readonly MailWnd _mailWnd = new MailWnd();
        private readonly RecipeShopWnd _rsWnd = new RecipeShopWnd();
        private ShortcutType _pendType = ShortcutType.None;   // 等目标的快捷
        private int _pendId, _pendLv;
        private float _pendAt;
        private int _bagSel = -1;
        private float _bagTapTime;

        private readonly List<Rect> _uiRects = new List<Rect>();   // 面板区域

        private GUIStyle _big, _mid, _small, _btn;
        private float _uiScale;

        // ---------------- 下载更新 ----------------

        ContentUpdater _upd;
        /// <summary>
        /// True only when the config has a "host" key. LaunchGame then keeps the configured host
        /// and port instead of the updater's address.
        /// </summary>
        bool _hostFromCfg;

        // ---------------- 独立登录器（PC 专用）----------------
        const int LauncherW = 960;                     // 启动器窗口逻辑基准：960×540（16:9）
        const int LauncherH = 540;

        GUIStyle _dlStyle;
        Texture2D _lBg;
        bool _lBgTried, _lBorderDone;
        float _lT0;                                    // 启动器起始时刻：过 0.4 秒再切无边窗口
        GUIStyle _lText;
        Texture2D _lFrame;          // 整窗边框
        GUIStyle _lTitleSt;
        bool _lAlphaOn;             // 窗口逐像素透明时置位
        Material _lAlphaMat;        // Hidden/L2LauncherAlpha
        Texture2D _lAlphaTex;       // 透明度贴图
        /// <summary>
        /// Camera clear flags, background and culling mask saved before the transparent launcher
        /// stage overwrites them. LaunchGame puts them back.
        /// </summary>
        CameraClearFlags _lCamClear;
        Color _lCamBg;
        int _lCamMask;

        private bool _loggingIn;
        private string _previewNote;
        private int _previewTries;
        private int _pvR, _pvL;
        private string _pvArm = "";
        private float _pvYaw = PreviewBaseYaw;
        private int _pvSelSeen = -1;
        private int _pvLogSel = -1;
        /// <summary>
        /// Starting yaw for the character preview, used as the initial value of _pvYaw.
        /// </summary>
        private const float PreviewBaseYaw = 270f;
        float _pvFix, _pvFixAt;
        bool _pvFixDone;
        int[] _pvArmor;
        int _pvPoseR, _pvPoseL;
        readonly HashSet<Renderer> _obsOff = new HashSet<Renderer>();
        float _obsNext;
        const float CoverMax = 10f;
        const float CoverBudgetMs = 40f;
        const float PlayBudgetMs = 6f;
        float _coverStart;
        string _coverBlock, _coverWhy;
        int _tpX, _tpY;
        readonly HashSet<string> _raceAsked = new HashSet<string>();
        int _coverFrames; float _coverWorst;
        long _hkNpc, _hkRace, _hkArmor, _hkWeapon;
        int _hkCol;
        int _hkNpcN, _hkRaceN, _hkArmorN, _hkWeaponN;
        string _hkJob;
        readonly List<string> _zOrder = new List<string>(), _baseZOrder = new List<string>();
        int _repSkill, _repTarget, _repTries; bool _repForce;
        float _repCastEnd;
        float _repSentAt;
        float _meCastEnd;
        GameSession _repWired;

        readonly Dictionary<string, Texture2D> _bgs = new Dictionary<string, Texture2D>();
        GUIStyle _loginTitle;

        Camera _pvCam;
        RenderTexture _pvRT;
        float _pvLo, _pvHi;
        static Texture2D _triL, _triR;
        GUIStyle _nameStyle, _descStyle;

        /// <summary>
        /// Unity calls this once after the first scene loads, so no scene object is needed. Outside
        /// "game" mode nothing is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoStart()
        {
            if (TestSettings.Mode != "game") return;
            new GameObject("游戏").AddComponent<GameScreen>();
        }

        private bool RecipeSkill(int id)
        {
            // Only the two craft skills are handled here. The book-open flag is true only for
            // DwarvenCraft, and returning false leaves every other id to the caller.
            switch (id)
            {
                case RecipeRequests.DwarvenCraft:
                case RecipeRequests.CommonCraft:
                    RecipeRequests.OpenBook(_s, id == RecipeRequests.DwarvenCraft);
                    return true;
            }
            return false;
        }

        private void Start()
        {
            // Keeps the player updating while unfocused, so the download coroutine and network
            // keep running when the window is in the background.
            Application.runInBackground = true;
            var cfg = TestSettings.Read();
            if (cfg != null)
            {
                if (cfg.TryGetValue("host", out string h)) _host = h;
                // The port changes only when the value parses. A non-numeric value leaves the
                // current port untouched.
                if (cfg.TryGetValue("port", out string po) && int.TryParse(po, out int p)) _port = p;
                if (cfg.TryGetValue("account", out string a)) _account = a;
                if (cfg.TryGetValue("password", out string pw)) _password = pw;
                // 选服：强制落在第几台服上线
                if (cfg.TryGetValue("server", out string sv) && int.TryParse(sv, out int si)) _serverPick = si;
                // 档位：按名称选画质档
                if (cfg.TryGetValue("quality", out string q))
                    for (int i = 0; i < DisplayTiers.All.Length; i++)
                        if (DisplayTiers.All[i].Name == q) DisplayTiers.Set(i);
            }
            // Covers both a missing default and a config "account" key present but empty.
            if (string.IsNullOrEmpty(_account)) _account = "TestHero1204";   // 默认测试账号

            // These directory assignments must come before any loading, because PrefetchAll on the
            // next line already relies on AnimationsDir.
            RaceModels.AnimationsDir = System.IO.Path.Combine(TestSettings.ClientData, "Animations");
            if (!Application.isMobilePlatform) RaceModels.PrefetchAll();   // 桌面预载
            FxLibrary.ClientDataDir = TestSettings.ClientData;
            Names.Dir = System.IO.Path.Combine(TestSettings.ClientData, "system");
            GeoData.Dir = System.IO.Path.Combine(TestSettings.ClientData, "geodata");
            TexCache.Root = TestSettings.ClientData;
            UiTex.Dir = System.IO.Path.Combine(TestSettings.ClientData, "UI");
            UiTex.SystemDir = System.IO.Path.Combine(TestSettings.ClientData, "system");
            MapWnd.Dir = System.IO.Path.Combine(TestSettings.ClientData, "UI", "地图");    // 地图窗底图

            // Reuses the scene's main camera when there is one and otherwise creates a bare
            // camera. AuraBloom is added only if the camera lacks it.
            _cam = Camera.main != null ? Camera.main : new GameObject("Camera").AddComponent<Camera>();
            if (_cam.GetComponent<AuraBloom>() == null) _cam.gameObject.AddComponent<AuraBloom>();
            _cam.nearClipPlane = 2f;

            // Any existing light in the scene is reused and reconfigured as the sun. A new
            // directional light is made only when none is found.
            _sun = FindAnyObjectByType<Light>();
            if (_sun == null) { _sun = new GameObject("Sun").AddComponent<Light>(); _sun.type = LightType.Directional; }
            _sun.transform.rotation = Quaternion.Euler(50, 150, 0);
            _sun.intensity = 1.0f;
            _sun.color = new Color(1.0f, 0.96f, 0.88f);
            // Shadows are turned off. The strength value only takes effect if shadows are enabled
            // later.
            _sun.shadows = LightShadows.None;
            _sun.shadowStrength = 0.35f;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.42f, 0.44f, 0.48f);

            SetupStage();
            // Computed here from the raw config so LaunchGame can tell a configured host from the
            // default one.
            _hostFromCfg = cfg != null && cfg.ContainsKey("host");
            // Create can return null. In that case no download step happens and the screen stays
            // on Login.
            _upd = ContentUpdater.Create();
            if (_upd != null)
            {
                _step = Step.Download;
                // 读档要的档在清单里还没下完（Want 排得进急队）：排到最前，答「还在下」；下完一包交给 NpcModels 重读
                L2.Data.Common.ContentHooks.PendingHook = (root, p) => _upd.Want(new[] { System.IO.Path.GetRelativePath(root, p) }, true) > 0;
                _upd.Arrived += NpcModels.OnArrived;
                // The updater runs as a coroutine on this component, so it stops if this object is
                // destroyed.
                StartCoroutine(_upd.Run());
                if (PcLauncher)
                {
                    // 启动器窗口：960×540 窗口模式
                    Screen.SetResolution(LauncherW, LauncherH, FullScreenMode.Windowed);
                    // Start time for LauncherGui's 0.4 second delay before the window goes
                    // borderless. It uses real time, so it is unaffected by timeScale.
                    _lT0 = Time.realtimeSinceStartup;
                }
            }
        }

        // ---------------- 启动器界面 ----------------

        static bool PcLauncher
        {
            // Standalone Windows, Linux and macOS players always use the launcher. Other platforms
            // get the plain progress screen, and the editor follows the config.
            get
            {
                if (!Application.isEditor) return Application.platform == RuntimePlatform.WindowsPlayer
                    || Application.platform == RuntimePlatform.LinuxPlayer
                    || Application.platform == RuntimePlatform.OSXPlayer;   // Mac/Linux 独立窗口
                return EditorLauncher;   // 编辑器默认直入，配置 launcher 时走启动器
            }
        }
        static bool EditorLauncher
        {
            get
            {
                if (_edLauncher < 0)
                {
                    // 有 launcher 配置键 = 编辑器按可执行文件行为
                    var c = TestSettings.Read();
                    // Only the presence of the "launcher" key counts, not its value.
                    _edLauncher = c != null && c.ContainsKey("launcher") ? 1 : 0;
                }
                return _edLauncher == 1;
            }
        }

        void LaunchGame()
        {
            // 配置未指定 host 时，用更新服下发的服务器地址
            if (!_hostFromCfg && !string.IsNullOrEmpty(_upd.ServerHost))
            {
                _host = _upd.ServerHost;
                // The updater's host replaces the configured or default one, but its port is used
                // only when positive, so a zero keeps the current port.
                if (_upd.ServerPort > 0) _port = _upd.ServerPort;
            }
            if (PcLauncher)
            {
                PcWindow.Restore();   // 进游戏 = 普通窗口（有边框标题栏）
                // 还原启动器透明阶段改过的相机
                if (_lAlphaOn && _cam != null)
                {
                    // Restores exactly the three camera settings saved when per-pixel alpha was
                    // enabled, then clears the flag so this happens only once.
                    _cam.clearFlags = _lCamClear; _cam.backgroundColor = _lCamBg; _cam.cullingMask = _lCamMask;
                    _lAlphaOn = false;
                }
                // 游戏窗口：屏幕的 90%，上限 1600×900，保持 16:9
                var res = Screen.currentResolution;
                // Takes 90% of the screen, capped at 1600×900, then shrinks the longer side to
                // keep 16:9. Example: on 1280×1024, gw = min(1600, 1152) = 1152 and gh = min(900,
                // 922) = 900. Since 1152·9 is not greater than 900·16, gh becomes 1152·9/16 = 648,
                // giving a 1152×648 window.
                int gw = Mathf.Min(1600, Mathf.RoundToInt(res.width * 0.9f)), gh = Mathf.Min(900, Mathf.RoundToInt(res.height * 0.9f));
                if (gw * 9 > gh * 16) gw = gh * 16 / 9; else gh = gw * 9 / 16;
                Screen.SetResolution(gw, gh, FullScreenMode.Windowed);
            }
            UiTex.Reset();
            _step = Step.Login;
        }

        // ---------------- 进度界面 ----------------

        void DownloadGui()
        {
            // Desktop players, and the editor with the launcher key, get the launcher window
            // instead of this full-screen progress view.
            if (PcLauncher) { LauncherGui(); return; }
            // OnGUI runs for several event types per frame, so direct texture drawing is limited
            // to Repaint. Otherwise it would draw repeatedly or during layout.
            if (Event.current.type == EventType.Repaint)
            {
                // 深色衬底盖掉场景默认色
                var oldc = GUI.color; GUI.color = new Color(0.05f, 0.05f, 0.06f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = oldc;
            }
            if (_dlStyle == null) _dlStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            // Font size follows screen height. For example, 1080 / 28 ≈ 38.6, which rounds to 39.
            _dlStyle.fontSize = Mathf.RoundToInt(Screen.height / 28f);
            _dlStyle.normal.textColor = new Color(0.98f, 0.84f, 0.50f);

            float w = Screen.width * 0.6f;
            float x0 = (Screen.width - w) / 2f;
            float y0 = Screen.height * 0.42f;
            float barH = Screen.height * 0.035f;
            string text; float frac;
            if (_upd.State == ContentUpdater.Phase.Checking) { text = "检查游戏资料 …"; frac = 0f; }
            else if (_upd.State == ContentUpdater.Phase.Failed) { text = "资料下载没成功：" + _upd.Error; frac = 0f; }
            else
            {
                // Progress counts bytes from finished files plus the current file. Math.Max keeps
                // total at least 1 so the division cannot be by zero.
                long done = _upd.BaseDone + _upd.CurrentBytes;
                long total = Math.Max(1, _upd.BaseTotal);
                frac = Mathf.Clamp01(done / (float)total);
                // Shifting by 20 turns bytes into whole MiB. For example, 157286400 of 629145600
                // bytes shows as 150 / 600 MB (25%).
                text = string.Format("下载游戏资料　{0} / {1} MB　（{2:0}%）", done >> 20, total >> 20, frac * 100);
                Rect bar = new Rect(x0, y0 + Screen.height * 0.08f, w, barH);
                if (Event.current.type == EventType.Repaint)
                {
                    var oldc = GUI.color;
                    GUI.color = new Color(0.20f, 0.20f, 0.22f);
                    GUI.DrawTexture(bar, Texture2D.whiteTexture);
                    GUI.color = new Color(0.85f, 0.65f, 0.30f);
                    GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * frac, bar.height), Texture2D.whiteTexture);
                    GUI.color = oldc;
                }
            }
            GUI.Label(new Rect(x0, y0 - Screen.height * 0.06f, w, Screen.height * 0.12f), text, _dlStyle);

            // The retry button appears only in the Failed phase, and it restarts the same
            // updater's Run coroutine.
            if (_upd.State == ContentUpdater.Phase.Failed
                && GUI.Button(new Rect(Screen.width / 2f - Screen.width * 0.08f, y0 + Screen.height * 0.14f,
                                       Screen.width * 0.16f, Screen.height * 0.07f), "重　试"))
                StartCoroutine(_upd.Run());
            // As soon as the updater reports Ready, this hands off to LaunchGame without a button
            // press, unlike the launcher.
            if (_upd.State == ContentUpdater.Phase.Ready) LaunchGame();
        }

        void LauncherGui()
        {
            // 首帧：背景/边框贴图读一次
            if (!_lBgTried)
            {
                // The flag is set before loading, so missing resources are not looked up again on
                // later frames.
                _lBgTried = true;
                _lBg = Resources.Load<Texture2D>("登录器背景");
                var fz = Resources.Load<TextAsset>("登录器边框");
                // The frame image is stored as a raw bytes asset. LoadImage decodes it and resizes
                // the 2×2 placeholder texture to the real image size.
                if (fz != null) { _lFrame = new Texture2D(2, 2, TextureFormat.RGBA32, false); _lFrame.wrapMode = TextureWrapMode.Clamp; _lFrame.filterMode = FilterMode.Bilinear; ImageConversion.LoadImage(_lFrame, fz.bytes); }
            }
            // 启动 0.4 秒后切无边窗口
            if (!_lBorderDone && Time.realtimeSinceStartup - _lT0 > 0.4f)
            {
                _lBorderDone = true;
                PcWindow.Borderless(LauncherW, LauncherH);
                PcWindow.SetShape(Resources.Load<TextAsset>("登录器外形")?.bytes, LauncherW, LauncherH);
                // 窗口支持逐像素透明时，相机清成全透明且不画场景
                _lAlphaOn = PcWindow.PerPixelAlpha();
                if (_lAlphaOn && _cam != null)
                {
                    _lCamClear = _cam.clearFlags; _lCamBg = _cam.backgroundColor; _lCamMask = _cam.cullingMask;
                    _cam.clearFlags = CameraClearFlags.SolidColor; _cam.backgroundColor = new Color(0f, 0f, 0f, 0f); _cam.cullingMask = 0;
                }
            }
            // sx and sy map the 960×540 design grid to real window pixels. u scales the panel
            // widgets, for example u = 1.5 at 540 pixels high.
            float sx = Screen.width / (float)LauncherW, sy = Screen.height / (float)LauncherH;   // 背景/边框按窗口像素铺满
            float u = 1.5f * sy;                                // 面板元素的统一倍率
            Rect Px(float x0, float y0, float x1, float y1) => new Rect(x0 * sx, y0 * sy, (x1 - x0) * sx, (y1 - y0) * sy);
            // Turns a pixel rect into the scaled units used after BeginFrame(u). At 960×540, the
            // panel Px(24,58,935,515) = (24,58,911,457) becomes V = (16, 38.7, 607.3, 304.7).
            Rect V(Rect r) => new Rect(r.x / u, r.y / u, r.width / u, r.height / u);
            L2Gui.BeginFrame(u);

            Rect panel = Px(24, 58, 935, 515);                   // 边框之内的背景区
            Rect bodyP = V(panel);
            if (Event.current.type == EventType.Repaint)
            {
                var oldc = GUI.color;
                if (_lFrame != null) GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _lFrame);
                if (_lBg != null)
                {
                    // 按背景图原生比例居中裁剪，不拉伸变形
                    float tx = _lBg.width / (float)_lBg.height, pa = panel.width / panel.height;
                    // Crops instead of stretching. Example: a 16:9 image (1.78) in a 911×457 panel
                    // (1.99) keeps the full width and a height of 1.78/1.99 ≈ 0.89 of the image,
                    // taken from the top, so the bottom 11% is cut. A narrower panel crops both
                    // sides equally instead.
                    Rect uv = pa >= tx ? new Rect(0, 1 - tx / pa, 1, tx / pa) : new Rect((1 - pa / tx) / 2, 0, pa / tx, 1);
                    GUI.DrawTextureWithTexCoords(panel, _lBg, uv);
                }
                // 底部渐暗带与四边内阴影
                float dim = panel.height * 0.32f;
                // Darkens the bottom 32% of the panel with 24 strips whose alpha rises from about
                // 0.035 to 0.85. The +1 in height hides seams between strips.
                for (int ii = 0; ii < 24; ii++) { GUI.color = new Color(0, 0, 0, 0.85f * (ii + 1) / 24f); GUI.DrawTexture(new Rect(panel.x, panel.yMax - dim + dim * ii / 24f, panel.width, dim / 24f + 1), Texture2D.whiteTexture); }
                // Four one-pixel lines on each edge, with alpha 0.7, 0.53, 0.36 and 0.19 moving
                // inward, form an inner shadow.
                for (int ii = 0; ii < 4; ii++) { GUI.color = new Color(0, 0, 0, 0.7f - ii * 0.17f); float by = 1 + ii; GUI.DrawTexture(new Rect(panel.x, panel.y + ii, panel.width, 1), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(panel.x, panel.yMax - by, panel.width, 1), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(panel.x + ii, panel.y, 1, panel.height), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(panel.xMax - by, panel.y, 1, panel.height), Texture2D.whiteTexture); }
                GUI.color = oldc;
            }

            // 标题 / 关闭
            Rect titleR = V(Px(10, 22, 950, 49));
            if (_lTitleSt == null) _lTitleSt = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _lTitleSt.fontSize = Mathf.RoundToInt(12 * u); _lTitleSt.normal.textColor = new Color(0.93f, 0.86f, 0.70f);
            L2Gui.Shadowed(titleR, "龙鳞炫章", _lTitleSt);
            Rect cb = V(Px(911, 25, 935, 49));
            L2Gui.TexShadow(cb, "Frames.frames_df_btn_close");
            // Returning right after Quit skips the rest of this event's layout.
            if (L2Gui.CloseHit(cb)) { Application.Quit(); return; }

            var ev = Event.current;
            if (ev.type == EventType.MouseDown && ev.button == 0)
            {
                // The drag test uses raw pixel rects, because mousePosition is in window pixels
                // and not in the V units. It ends at x = 895, so the close button starting at 911
                // is not covered.
                Rect body = Px(10, 4, 895, 58);                   // 标题栏可拖范围
                if (body.Contains(ev.mousePosition)) { ev.Use(); PcWindow.DragMove(); }
            }

            bool ready = _upd.State == ContentUpdater.Phase.Ready;
            bool failed = _upd.State == ContentUpdater.Phase.Failed;
            long done = _upd.BaseDone + _upd.CurrentBytes; long total = Math.Max(1, _upd.BaseTotal);
            // The bar is full when Ready, empty while Checking, and otherwise shows the byte
            // fraction clamped to 0..1.
            float frac = ready ? 1f : _upd.State == ContentUpdater.Phase.Checking ? 0f : Mathf.Clamp01(done / (float)total);
            string label = _upd.State == ContentUpdater.Phase.Checking ? "检查更新 …"
                : failed ? "更新没成功：" + _upd.Error
                : ready ? (_upd.RestLeft > 0 ? string.Format("更新完成，可以开始游戏（其余 {0} 包在游戏中继续下载）", _upd.RestLeft) : "更新完成，可以开始游戏")
                : string.Format("下载更新　{0} / {1} MB", done >> 20, total >> 20);

            // 进度/按钮
            float pad = 14, bw = 124, bh = 34, gw = bodyP.width - pad * 3 - bw;
            float progY = bodyP.yMax - pad - 14;
            if (_lText == null)
                _lText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerLeft, wordWrap = true };
            _lText.fontSize = Mathf.RoundToInt(11 * u);
            _lText.normal.textColor = failed ? new Color(1f, 0.6f, 0.5f) : new Color(0.93f, 0.80f, 0.52f);
            L2Gui.Shadowed(new Rect(bodyP.x + pad, progY - 34, gw, 30), label, _lText);
            L2Gui.Gauge(new Rect(bodyP.x + pad, progY, gw, 12), "Large_EXP", frac * 100, 100, string.Format("{0:0}%", frac * 100));
            Rect bb = new Rect(bodyP.xMax - pad - bw, bodyP.yMax - pad - bh + 4, bw, bh);
            // The button is always drawn but greyed while neither Ready nor Failed. A click in
            // that state is ignored by the btnOn check.
            bool btnOn = ready || failed;
            var oldEnabled = GUI.color;
            if (!btnOn) GUI.color = new Color(0.55f, 0.55f, 0.55f, 1f);
            bool clicked = L2Gui.Button(bb, failed ? "重　试" : "启动游戏");
            GUI.color = oldEnabled;
            if (clicked && btnOn) { if (failed) StartCoroutine(_upd.Run()); else LaunchGame(); }

            // 版本号
            L2Gui.Label(new Rect(bodyP.xMax - 90, bodyP.y + 4, 84, 14), "版本 " + Application.version, new Color(0.8f, 0.78f, 0.7f));
            // 逐像素透明窗口：用透明度贴图整屏覆盖一遍
            if (_lAlphaOn && Event.current.type == EventType.Repaint)
            {
                if (_lAlphaMat == null)
                {
                    var sh = Shader.Find("Hidden/L2LauncherAlpha"); var al = Resources.Load<TextAsset>("登录器透明度");
                    if (sh != null && al != null)
                    {
                        _lAlphaTex = new Texture2D(2, 2, TextureFormat.RGBA32, false); _lAlphaTex.wrapMode = TextureWrapMode.Clamp; _lAlphaTex.filterMode = FilterMode.Bilinear;
                        ImageConversion.LoadImage(_lAlphaTex, al.bytes); _lAlphaMat = new Material(sh);
                    }
                }
                if (_lAlphaMat != null) Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _lAlphaTex, _lAlphaMat);
            }
        }
    }
}
