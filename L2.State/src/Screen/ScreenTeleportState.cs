using System;
using System.Collections.Generic;

namespace L2.State.Screen
{
    /// <summary>SM_SPECIAL_XMAS 的一条带 id 的屏幕文字——管理员的 “.snow on” 就是靠它发一句定时归零的文字做的。</summary>
    public sealed class SpecialText
    {
        /// <summary>
        /// Read as a single byte, so ids run 0..255; a later text with the same id replaces the
        /// earlier one in ScreenState.Texts.
        /// </summary>
        public int Id;
        /// <summary>
        /// Read through a signed byte cast, so the size can be negative (-128..127).
        /// </summary>
        public int FontSize;
        public int X, Y;
        public int Color;
        public bool Show;
        public string Text = "";
    }

    /// <summary>SM_PRIMITIVE 画出来的一件图元——.primitive 命令用它可视化 AI 路点、AoE 范围、路线。
    /// Kind 2 是连到 (X2,Y2,Z2) 的线段，其余一律按点（半径 = R）画。</summary>
    public sealed class PrimitiveShape
    {
        /// <summary>
        /// Only 2 is handled as a line; for any other value the packet carries no end point.
        /// </summary>
        public int Kind;
        public int R, G, B;
        /// <summary>
        /// X2, Y2 and Z2 stay 0 unless Kind is 2.
        /// </summary>
        public int X, Y, Z, X2, Y2, Z2;
        public bool NameColored;
        public string Name = "";
    }

    /// <summary>
    /// ★ P3.2 截获到的一句私聊（SM_SNOOP）。
    /// CChatSnoopInfo::ParseStringBlock 读的是 目标角色名 / 频道 / 说话人 / 文字。
    /// </summary>
    public sealed class SnoopLine
    {
        public int Channel;
        public string Target = "";
        public string Speaker = "";
        public string Text = "";
    }

    /// <summary>
    /// 活动 / 影像 / 截获 / 瞬移 的屏幕呈现状态——服务端把剧情、观战、追踪、瞬移地图推下来的
    /// <b>那一截</b>（CMovie::StartMovie、CCinemaCameraForQuest::PrepareShowing+Load、
    /// CTeleportList::ParseStringBlock、CSpecialEffect::createSpecialEffectInfo-*、
    /// CChatSnoopInfo::ParseStringBlock）。
    /// </summary>
    public sealed class ScreenState
    {
        /// <summary>SM_OBSERVATION_START 之后为 true；SM_OBSERVATION_END 把它清掉。</summary>
        public bool Observing;

        /// <summary>
        /// Both the start and the end packet overwrite these, so after SM_OBSERVATION_END they hold
        /// the position sent with the end packet.
        /// </summary>
        public int ObsX, ObsY, ObsZ;

        /// <summary>ExCameraMode 发来的模式（0=第一人称，1=第三人称，…）；没收过是 0。</summary>
        public int CameraMode;

        /// <summary>执行中的影像脚本 id（CMovie 的 UC_Message "Playing MovieXX(ID)" 那个），
        /// 发 ExEndScene 时把它原样报回去；没有影像在放是 -1。</summary>
        public int Movie = -1;

        /// <summary>
        /// Raised for camera mode, texts, route, shapes, territory and snooped lines. It carries no
        /// detail, so listeners re-read whatever state they show.
        /// </summary>
        public event Action Changed;

        /// <summary>影像开始 / 停播（dump ServerPacketDispatch::onRecvMoviePlay）。世界里的冒泡文字
        /// 与诗歌曲谱菜单靠它控制 <c>CMovie::SetActive</c>——影像放着的时候那些东西要藏起来。</summary>
        public event Action<int> MoviePlay;

        /// <summary>剧情 / 影像开场（ExUICinematicStart，dump ServerPacketDispatch::onExUICinematicStart
        /// → UIWindow_1608::RequestStartHeroExp）：客户端自己去读那条影像对应的 HERO_EXP item。</summary>
        public event Action SceneStart;

        /// <summary>
        /// Receives the new value, and Observing is already updated by the time it fires.
        /// </summary>
        public event Action<bool> ObserveChanged;

        /// <summary>计算器打开 / 关闭（计算器 = 2 强化药 / 3 魂劣化药，dump ServerPacketDispatch::onShowCalculator；
        /// 0 是关闭）。</summary>
        public int Calculator = -1;
        public event Action<int> CalculatorOpen;

        /// <summary>城市地图：服务端给出贴图名与偏移。</summary>
        public string TownMapTexture;
        public int TownMapX, TownMapY;
        public event Action TownMapOpen;

        /// <summary>小地图：地图 id，以及隔多少秒本地时钟自动报一回城。</summary>
        public int MiniMapId = -1;
        public int MiniMapPeriod;
        public event Action MiniMapOpen;

        public event Action PetitionVoteOpen;

        // ---------- 屏幕文字 ----------
        public readonly Dictionary<int, SpecialText> Texts = new();

        internal void Raise() => Changed?.Invoke();

        /// <summary>
        /// The field is set before the event fires, so handlers that read Observing see the new
        /// value.
        /// </summary>
        internal void RaiseObserve(bool on)
        {
            Observing = on;
            ObserveChanged?.Invoke(on);
        }
        internal void RaiseMovie(int id)  { Movie = id;       MoviePlay?.Invoke(id); }
        internal void RaiseScene()        => SceneStart?.Invoke();
        internal void RaiseCalc(int id)   { Calculator = id;  CalculatorOpen?.Invoke(id); }
        internal void RaiseTownMap()      => TownMapOpen?.Invoke();
        internal void RaiseMiniMap()      => MiniMapOpen?.Invoke();
        internal void RaisePetition()     => PetitionVoteOpen?.Invoke();

        // ---------- 瞬移 ----------
        /// <summary>SM_TELEPORTLIST.Trace：当前区域的推荐路线（点坐标）。</summary>
        public readonly List<(int x, int y, int z)> Trace = new();

        // ---------- 图元 ----------
        public string PrimitiveName = "";
        /// <summary>
        /// Each SM_PRIMITIVE clears and refills this list, so shapes from earlier packets are not
        /// kept.
        /// </summary>
        public readonly List<PrimitiveShape> Primitives = new();

        // ---------- 区域（够到哪 / 可见范围的轮廓）----------
        /// <summary>SM_EX_ADDTERRITORY_NOTIFY 的轮廓角点 (x, y)。</summary>
        public readonly List<(int x, int y)> Territory = new();
        /// <summary>
        /// These are the Z bounds for the whole outline, since the corners carry only x and y.
        /// </summary>
        public int TerritoryMinZ, TerritoryMaxZ;

        // ---------- 追踪 ----------
        public readonly List<SnoopLine> Snoop = new();
    }
}
