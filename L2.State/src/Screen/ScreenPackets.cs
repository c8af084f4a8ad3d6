/*
 * Registers the handlers that feed ScreenState from the observation, camera, cinematic,
 * calculator, map, screen text, teleport trace, primitive, territory and snoop packets. Each
 * handler reads fields in wire order, updates ScreenState and fires either Changed or a dedicated
 * event. Register must run before these packets arrive. ScreenRequests sends the replies; EndScene
 * uses opcode 208, which is 0xD0, the same extended prefix RefineRequests writes.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Screen
{
    /// <summary>注册活动 / 影像 / 截获 / 瞬移 的包处理。</summary>
    internal static class ScreenPackets
    {
        public static void Register(GameSession s)
        {
            var c = s.Net;
            ScreenState st = s.Screen;

            // ---------- 观战 / 相机 ----------
            c.Register(235, r =>   // SM_OBSERVATION_START（dump CObserverStartPacket::ParseStringBlock）
            {
                // RaiseObserve sets Observing before firing ObserveChanged; Changed is not fired
                // here.
                st.ObsX = r.ReadD(); st.ObsY = r.ReadD(); st.ObsZ = r.ReadD();
                st.RaiseObserve(true);
            });
            c.Register(236, r =>   // SM_OBSERVATION_END
            {
                // The end packet also carries coordinates, which overwrite the ones stored at
                // start.
                st.ObsX = r.ReadD(); st.ObsY = r.ReadD(); st.ObsZ = r.ReadD();
                st.RaiseObserve(false);
            });
            c.Register(247, r =>   // SM_SET_CAMERA_MODE——0 第一人称 / 1 第三人称
            {
                // Only this camera packet stores the mode; without it CameraMode stays 0.
                st.CameraMode = r.ReadD();
                st.Raise();
            });

            // ---------- 影像 ----------
            c.RegisterEx(153, r => st.RaiseMovie(r.ReadD()));        // SM_EX_CINEMATIC_END
            // The start packet's fields are not read; it only fires SceneStart.
            c.RegisterEx( 92, r => st.RaiseScene());                 // SM_EX_CINEMATIC_START

            // ---------- 计算器 / 地图 / 小地图 ----------
            c.Register(226, r => st.RaiseCalc(r.ReadD()));           // SM_SHOW_CALCULATOR
            c.Register(234, r =>                                     // SM_TOWN_MAP_INFO
            {
                // The town map fires only TownMapOpen, not Changed.
                st.TownMapTexture = r.ReadS();
                st.TownMapX = r.ReadD(); st.TownMapY = r.ReadD();
                st.RaiseTownMap();
            });
            c.Register(163, r =>                                     // SM_MINIMAP_INFO（先写 map_id，后写 时钟周期）
            {
                st.MiniMapId = r.ReadD();
                // The period byte is optional; a packet that ends after the map id leaves the
                // period at 0.
                st.MiniMapPeriod = r.Remaining >= 1 ? r.ReadC() : 0;
                st.RaiseMiniMap();
            });
            // ---------- 屏幕文字 ----------
            c.Register(176, r =>   // SM_SPECIAL_XMAS——CSpecialXmas::ParseStringBlock：一个块下放一条，不是成组发。
            {
                // FontSize passes through sbyte, so byte 0xFE becomes -2; Id is one byte, so at
                // most 256 texts can be held at once.
                var t = new SpecialText
                {
                    Id = r.ReadC(), Show = r.ReadC() != 0, FontSize = (sbyte)r.ReadC(),
                    X = r.ReadD(), Y = r.ReadD(), Color = r.ReadD(), Text = r.ReadS(),
                };
                // Show on adds or replaces the text with that id; Show off removes it.
                if (t.Show) st.Texts[t.Id] = t; else st.Texts.Remove(t.Id);   // 隐藏 = 清掉
                st.Raise();
            });
            // ---------- 瞬移 ----------
            c.RegisterEx(103, r =>   // SM_TELEPORTLIST
            {
                // The 2-byte type and the 4-byte item class are skipped.
                r.ReadH(); r.ReadD();                                // Type / ItemClass
                int n = r.ReadH() & 0xFFFF;
                // The trace is replaced as a whole by each packet.
                st.Trace.Clear();
                // Each point is three 4-byte integers, so the loop stops once fewer than 12 bytes
                // remain.
                for (int i = 0; i < n && r.Remaining >= 12; i++) st.Trace.Add((r.ReadD(), r.ReadD(), r.ReadD()));
                st.Raise();
            });

            // ---------- 图元 ----------
            c.RegisterEx(17, r =>   // SM_PRIMITIVE——name / localX / localY / localZ / worldX / worldY / 个数 / 图形
            {
                st.PrimitiveName = r.ReadS();
                // The five integers after the name are read and discarded.
                r.ReadD(); r.ReadD(); r.ReadD(); r.ReadD(); r.ReadD();
                int n = r.ReadD();
                st.Primitives.Clear();
                for (int i = 0; i < n && r.Remaining >= 1; i++)
                {
                    var p = new PrimitiveShape { Kind = r.ReadC(), Name = r.ReadS(), R = r.ReadD(), G = r.ReadD(), B = r.ReadD(), NameColored = r.ReadD() != 0, X = r.ReadD(), Y = r.ReadD(), Z = r.ReadD() };
                    // Kind 2 entries carry a second point, so shape entries differ in length and
                    // must be read in order.
                    if (p.Kind == 2) { p.X2 = r.ReadD(); p.Y2 = r.ReadD(); p.Z2 = r.ReadD(); }
                    st.Primitives.Add(p);
                }
                st.Raise();
            });
            // ---------- 区域轮廓 ----------
            c.RegisterEx(140, r =>   // SM_EX_ADDTERRITORY_NOTIFY——画一块区域出来
            {
                int n = r.ReadD();
                st.TerritoryMinZ = r.ReadD(); st.TerritoryMaxZ = r.ReadD();
                st.Territory.Clear();
                // Each corner is an x, y pair of 4-byte integers; the loop stops once fewer than 8
                // bytes remain.
                for (int i = 0; i < n && r.Remaining >= 8; i++) st.Territory.Add((r.ReadD(), r.ReadD()));
                st.Raise();
            });
            // ---------- 追踪 ----------
            c.Register(219, r =>   // SM_SNOOP
            {
                // The target object id is skipped; only the target name is kept.
                r.ReadD();                                            // 谁的截获（TargetObjectId）
                var sn = new SnoopLine { Target = r.ReadS() };
                r.ReadD();                                            // 说话人对象 id——写法是“角色名 / 对象 id / 频道 / 名字 / 文字”
                sn.Channel = r.ReadD(); sn.Speaker = r.ReadS(); sn.Text = r.ReadS();
                st.Snoop.Add(sn);
                // The log keeps the newest 200 lines; the 201st line pushes out the oldest.
                if (st.Snoop.Count > 200) st.Snoop.RemoveAt(0);
                st.Raise();
            });
            // The vote packet's fields are not read; it only fires PetitionVoteOpen.
            c.Register(252, _ => st.RaisePetition());                 // SM_MULTI_PETITION_VOTE_START
        }
    }

    /// <summary>活动 / 影像 / 截获 上行（ClientRequests 命名区）。</summary>
    public static class ScreenRequests
    {
        /// <summary>SendObserverReturnPacket（dump UIWindow_UFO 的 RA_ReturnTo 按钮）。</summary>
        public static void ObserverReturn(GameSession s) => s.Net.Send(new byte[] { 0xC1 });

        /// <summary>RequestEndScene（dump CMovie::EndScene）：影像自然播完时回一声。</summary>
        public static void EndScene(GameSession s, int movie)
            => s.Net.Send(new PacketWriter().C(208).H(91).D(movie).ToArray());
    }
}
