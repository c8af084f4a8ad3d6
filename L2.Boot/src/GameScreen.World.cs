/*
 * Loads the world and runs it once the player enters a map. It streams in the block under the
 * player and creates the opening actors one time only, then attaches the effect and cutscene
 * components through Make. Each frame, TickWorld runs the loading cover, the frame-hitch log,
 * hotkeys, observer hiding, name plates and the HUD. A black loading cover holds the player back
 * until the target block and the blocks around it finish loading, or until a time cap runs out.
 * Small helpers do the rest: name plate text and colours, a raycast that finds standing height,
 * and hit tests for window stacking.
 */
using L2.Actor.Effects;
using L2.Actor.Presence;
using L2.State.Combat;
using L2.World.Map;

namespace L2.Boot
{
    /// <summary>游戏进行中的一屏：地面、角色，外加输入、相机、UI。</summary>
    public sealed partial class GameScreen : UnityEngine.MonoBehaviour
    {
        // ==================== 角色从哪里起 ====================
        private System.Collections.IEnumerator LoadSceneAfterEntry(string clientData, string homeName, int x, int y)
        {
            // Waits one frame before any loading begins.
            yield return null;

            // 先铺角色脚下那块，铺好（或没铺成）就创建开场角色
            WorldStreamer.Block home = null;
            // The first callback runs when the block is ready. It keeps the block, applies that
            // block's fog if the block has one, and creates the opening actors at once. The second
            // callback only records the block.
            System.Collections.IEnumerator load = _world.LoadAsync(WorldStreamer.BlockX(x), WorldStreamer.BlockY(y), x, y,
                b =>
                {
                    home = b;
                    if (b != null && b.Terrain != null && b.Terrain.FogColor != null)
                    {
                        _fog = b.Terrain.FogColor.Value;
                        L2.World.Render.DisplayTiers.ApplyFog(_cam, _fog);
                    }
                    StartInitialActors(clientData);
                },
                b => home = b);
            // Steps the loader by hand and passes each of its yields up, so this coroutine
            // finishes only after the load does.
            while (load.MoveNext())
                yield return load.Current;
            // 这块地图还没转：照样发开场包，人先站在虚空里
            if (home == null || home.Terrain == null)
            {
                AddChat("这块地图（" + homeName + "）还没转，先站在虚空里");
            }
            // If the load callback already created the actors, the _actorsInitialized guard makes
            // this call do nothing. If the block never loaded, this is where the actors get
            // created.
            StartInitialActors(clientData);
            // Clears the status text once the block is loaded or given up.
            _status = "";
        }

        /// <summary>开场角色只创建一次。</summary>
        private void StartInitialActors(string clientData)
        {
            // Both the load callback and the end of LoadSceneAfterEntry reach this method, so only
            // the first caller gets past this check.
            if (_actorsInitialized) return;
            _actorsInitialized = true;   // 放在 _dir.Init 之前，防止从别的入口二次触发
            // 开场角色到齐前都算转场中
            L2.World.Render.DisplayTiers.BeginSceneTransition(1f);
            // Set before _dir.Init, so the callback is already in place whenever the director
            // reports that every opening actor exists. Every effect component below is built only
            // after that point.
            _dir.InitialActorsReady = () =>
            {
                UnityEngine.Debug.Log("[载入画面] 开场角色全部出来（" + (CoverOn ? "挡着时" : "放人后") + "）：" + ActorLoadClock.Text);
                // 战斗特效
                var fx = Make("战斗特效").AddComponent<CombatFx>();
                fx.Cam = _cam;
                fx.Init(_s, _dir, clientData);
                // 强化光晕
                Make("强化光").AddComponent<L2.Actor.Effects.EnchantGlow>().Init(_s, _dir);
                // 英雄光环
                Make("英雄光环").AddComponent<L2.Actor.Effects.HeroAura>().Init(_s, _dir, TestSettings.ClientData);
                Make("武器流光").AddComponent<L2.Actor.Effects.WeaponFlow>().Init(_s, _dir);
                // 坐骑
                Make("坐骑").AddComponent<L2.Actor.Effects.MountFx>().Init(_s, _dir);
                Make("日夜变化").AddComponent<L2.Actor.Effects.DayNight>().Init(_s, _sun);
                // 世界小事件
                var wxc = Make("世界小事件").AddComponent<L2.Actor.Effects.WorldEventsFx>();
                wxc.Cam = _cam;
                wxc.Init(_s, _dir);
                // 过场镜头
                var spc = Make("过场镜头").AddComponent<L2.Actor.Effects.SpecialCameraFx>();
                spc.Cam = _cam;
                spc.Init(_s, _dir);
                // 过场动画
                var scp = Make("过场动画").AddComponent<L2.Actor.Effects.ScenePlayer>();
                scp.Cam = _cam;
                scp.ClientData = TestSettings.ClientData;
                scp.SysMsg = L2.Data.L2text.Names.SysMsg;
                scp.Dir = _dir;
                scp.Init(_s);
                // 过场动画的飞空艇：用载具那边同一套造
                scp.MakeAirship = () => _vehicles != null ? _vehicles.BuildAirshipForScene(true) : null;
                // A cutscene may start when there is no world, when its block does not exist on
                // disk, or when that block is loaded and Done. It does not wait for blocks that
                // can never load.
                scp.MapReady = (sx, sy) =>
                    _world == null || !_world.Exists(WorldStreamer.BlockX(sx), WorldStreamer.BlockY(sy))
                    || (_world.Loaded.TryGetValue(WorldStreamer.Name(WorldStreamer.BlockX(sx), WorldStreamer.BlockY(sy)), out var b) && b.Done);
                // Moves the cutscene's block to the front of the streamer's queue. Nothing happens
                // when _world is null.
                scp.LoadMap = (sx, sy) => _world?.Prioritize(WorldStreamer.BlockX(sx), WorldStreamer.BlockY(sy));
                scp.MuteMapMusic = on => { if (_music != null) _music.Muted = on; };   // 过场之下地图音乐闭嘴
                scp.HideUi = on =>
                {
                    if (_hud != null) _hud.enabled = !on;
                    if (_plates != null) _plates.enabled = !on;
                };
                // Resets Screen.Movie to -1 before the end-of-scene packet is sent.
                scp.SendEndPacket = id => { _s.Screen.Movie = -1; _s.Net.Send(new L2.Net.Wire.PacketWriter().C(208).H(0x5B).D(id).ToArray()); };   // 报过了，黑边的略过不再报
                _s.Events.SceneStart += id => scp.Play(id, true);
                _s.Screen.MoviePlay += id => scp.Play(id, true);   // Ex 0x99 以 ScreenPackets 后绑的为准
                // 钓鱼画面
                Make("钓鱼画面").AddComponent<L2.Actor.Effects.FishingFx>().Init(_s, _dir);
            };
            // Times _dir.Init alone and logs whether the cover was up at that moment.
            var dc = System.Diagnostics.Stopwatch.StartNew();
            _dir.Init(_s, null);
            UnityEngine.Debug.Log(string.Format("[载入画面] 角色开场 {0} 毫秒（{1}）",
                dc.ElapsedMilliseconds, CoverOn ? "挡着时" : "放人后"));
        }

        /// <summary>L2 坐标落点探测：从脚点 z ± 24 内射线向下、只收可走上表面。</summary>
        private float? StandY(int x, int y, int zHint)
        {
            // 只用「已经载入」的高度；没载入就不问，绝不在这里读盘。
            float? heightZ = L2.World.Map.GeoData.HeightIfLoaded(x, y, zHint) is int hz
                ? L2.World.Coords.WorldCoords.ToUnity(x, y, hz).y : (float?)null;
            // The wanted height is the loaded heightmap height when there is one, and the zHint
            // height when there is not.
            float wantedY = heightZ ?? L2.World.Coords.WorldCoords.ToUnity(x, y, zHint).y;
            // Ground height from the world streamer. It may be null if no world exists.
            float? geodataY = _world != null ? _world.HeightAt(x, y) : (float?)null;
            // The ray covers both candidate heights plus 24 above and below. For example, wanted
            // 10 and ground 12 give a ray from 36 down to -14, a length of 50.
            float rayTop = UnityEngine.Mathf.Max(wantedY, geodataY ?? wantedY) + 24f;
            float rayBottom = UnityEngine.Mathf.Min(wantedY, geodataY ?? wantedY) - 24f;
            // The horizontal position comes from x and y. The z of 0 is replaced at once by
            // rayTop.
            UnityEngine.Vector3 origin = L2.World.Coords.WorldCoords.ToUnity(x, y, 0);
            origin.y = rayTop;

            float? bestAny = null;
            float? surfaceNearWanted = null;
            float bestDelta = float.MaxValue;
            // Collects every non-trigger hit on layer 30 into the reused _standHits buffer. If the
            // buffer fills, later hits are lost.
            int n = UnityEngine.Physics.RaycastNonAlloc(origin, UnityEngine.Vector3.down, _standHits,
                rayTop - rayBottom, 1 << 30, UnityEngine.QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                UnityEngine.RaycastHit hit = _standHits[i];
                float hitY = hit.point.y;
                // A normal with y below 0.5 is steeper than about 60 degrees, so it is not a
                // floor.
                if (hit.normal.y < 0.5f) continue;                  // 墙/天花板
                if (hitY > wantedY + 16f) continue;                 // 目标脚点上方的天花板
                // 地面之下的碰撞面直接忽略
                if (geodataY is float gy && hitY < gy - 2f) continue;
                float delta = UnityEngine.Mathf.Abs(hitY - wantedY);
                // Keeps the hit closest to the wanted height. For example, with wanted 10, hits at
                // 11 and 30 give delta 1 and delta 20, so 11 wins.
                if (delta < bestDelta) { bestDelta = delta; bestAny = hitY; }
                if (delta <= 16f && (surfaceNearWanted is null || hitY > surfaceNearWanted.Value))
                    surfaceNearWanted = hitY;
            }
            // Taken before the ground comparison below, so this means a collider really was hit.
            bool hitAny = bestAny.HasValue;
            // 地面比碰撞面近就站地面
            if (geodataY is float gdy && UnityEngine.Mathf.Abs(gdy - wantedY) < bestDelta)
            { bestDelta = UnityEngine.Mathf.Abs(gdy - wantedY); bestAny = geodataY; }
            // When a collider was hit, the result is the closest of the colliders and the ground.
            // In the example, ground 12 has delta 2, which is not below 1, so 11 is returned.
            if (hitAny) return bestAny;
            // With no collider hit, ground within 16 of the heightmap is taken. Either value alone
            // is taken as it stands, and both may be null.
            if (geodataY.HasValue && heightZ.HasValue && UnityEngine.Mathf.Abs(heightZ.Value - geodataY.Value) <= 16f)
                return geodataY;
            if (!geodataY.HasValue) return heightZ;
            if (!heightZ.HasValue) return geodataY;
            // 没有碰撞面：高度图和地面差得太远时信高度图，否则站地面
            if (heightZ.Value > geodataY.Value + 40f || heightZ.Value < geodataY.Value - 40f)
                return heightZ;
            return geodataY;
        }

        /// <summary>新建一个节点，顺手记下，换地图时一起拆掉。</summary>
        private UnityEngine.GameObject Make(string name)
        {
            // Every object made here goes into _made, so it can be torn down together with the
            // rest when the map changes.
            var go = new UnityEngine.GameObject(name);
            _made.Add(go);
            return go;
        }

        /// <summary>画面显示等级变了：在世界里时按当前图块的雾色重铺雾。</summary>
        private void OnTier()
        {
            // Outside the World step this does nothing. _fog holds the last block fog that
            // LoadSceneAfterEntry applied.
            if (_cam != null && _step == Step.World) L2.World.Render.DisplayTiers.ApplyFog(_cam, _fog);
        }

        // ---------- 角色头顶的名牌 ----------
        private void AddPlate(ActorView v)
        {
            // Each ObjectId gets one plate. A second call for the same object returns at once.
            if (_plates == null || v.Obj == null || _plateOf.ContainsKey(v.Obj.ObjectId)) return;
            // The plate height follows the collision height. For example, height 20 gives 20×2+14
            // = 54, and the result is clamped between 26 and 260.
            float lift = UnityEngine.Mathf.Clamp(v.Obj.CollisionHeight * 2f + 14f, 26f, 260f);
            var p = _plates.Add(v.transform, Label(v.Obj), lift);
            // 自己
            if (_s.World.Me != null && v.Obj.ObjectId == _s.World.Me.ObjectId)
                p.Color = new UnityEngine.Color(0.75f, 0.95f, 1f);
            else if (v.Obj is L2.State.Objects.NpcObject no)
            {
                // Attackable NPCs get a pale red tint. Other NPCs get pale blue and a plate 1.33
                // times larger.
                p.Color = no.Attackable ? new UnityEngine.Color(1f, 0.85f, 0.85f) : new UnityEngine.Color(0.85f, 0.95f, 1f);
                if (!no.Attackable) p.Scale = 1.33f;
            }
            _plateOf[v.Obj.ObjectId] = p;
        }

        /// <summary>玩家名字的颜色：红 PK（karma>0）优于紫（PVP 旗），其余别人按服务器给的名字色，自己固定浅青。</summary>
        private UnityEngine.Color NameTint(L2.State.Objects.PlayerObject p)
        {
            // Karma and the PVP flag come from the separate My record for the local player, and
            // from the object itself for everyone else.
            bool me = _s.World.Me != null && p == _s.World.Me;
            int karma = me ? _s.World.My.Karma : p.Karma;
            int pvp = me ? _s.World.My.PvpFlag : p.PvpFlag;
            if (karma > 0) return new UnityEngine.Color(1f, 0.25f, 0.25f);
            if (pvp != 0) return new UnityEngine.Color(0.85f, 0.45f, 1f);
            // For the local player without karma or a flag, the server name colour is ignored.
            if (!me) return Bgr(p.NameColor);
            return new UnityEngine.Color(0.75f, 0.95f, 1f);
        }

        /// <summary>BGR 色（0x00BBGGRR）转 Unity 颜色。</summary>
        private static UnityEngine.Color Bgr(int v) => new UnityEngine.Color((v & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f);

        /// <summary>名牌上的字：NPC 上面那行是它的称号，换行接名字；名字查表，查不到写「NPC 编号」。
        /// 摆摊的玩家上面那行是招牌，有称号的玩家上面那行是称号。</summary>
        private static string Label(L2.State.Objects.WorldObject o)
        {
            // When the title lookup returns an empty string, only the name shows. When the name
            // lookup returns null or empty, it falls back to "NPC " plus the id.
            if (o is L2.State.Objects.NpcObject n)
            {
                string title = L2.Data.L2text.Names.NpcTitle(n.NpcId);
                string name = L2.Data.L2text.Names.Npc(n.NpcId) is string nn && nn != "" ? nn : "NPC " + n.NpcId;
                return title != "" ? title + "\n" + name : name;
            }
            // An open store takes the top line ahead of any title.
            if (o is L2.State.Objects.PlayerObject pl && pl.StoreOpen) return StoreSign(pl) + "\n" + pl.Name;
            if (o is L2.State.Objects.PlayerObject ps && !string.IsNullOrEmpty(ps.Title)) return ps.Title + "\n" + ps.Name;
            return o.Name;
        }

        /// <summary>名牌上的招牌：标语以 ~MC1~/~MC2~ 开头的是龙鳞炫章店（控制码去掉）；
        /// 否则按摊位类型（3 收购、5 制作、8 整套出售、其余出售）。有标语时接在下一行。</summary>
        private static string StoreSign(L2.State.Objects.PlayerObject p)
        {
            // The prefix tests need a string, so a null message becomes empty here.
            string m = p.StoreMsg ?? "";
            string sign;
            // Substring(5) cuts off the five-character marker. For example, "~MC1~Hi" gives the
            // dragon-scale store sign with "Hi" on the next line.
            if (m.StartsWith("~MC1~")) { sign = "<个人商店 - 龙鳞炫章出售>"; m = m.Substring(5); }
            else if (m.StartsWith("~MC2~")) { sign = "<个人商店 - 整套龙鳞炫章出售>"; m = m.Substring(5); }
            else sign = p.StoreType == 3 ? "个人商店-收购" :
                 p.StoreType == 5 ? "个人商店-制作" :
                 p.StoreType == 8 ? "个人商店-整套出售" : "个人商店-出售";
            // When the remaining message is empty, the plate shows only the sign line.
            return string.IsNullOrEmpty(m) ? sign : sign + "\n" + m;
        }

        /// <summary>
        /// Uses the same two prefix checks as StoreSign, so the store colour in TickWorld and the
        /// sign always match.
        /// </summary>
        private static bool CoinStore(L2.State.Objects.PlayerObject p) => p.StoreMsg != null && (p.StoreMsg.StartsWith("~MC1~") || p.StoreMsg.StartsWith("~MC2~"));

        /// <summary>名字本身（不带称号行）：对话目标那行只显示人或怪的名字。</summary>
        private static string PureName(L2.State.Objects.WorldObject o)
        {
            if (o is L2.State.Objects.NpcObject n)
            {
                // Unlike Label, this takes the server-sent Name first and uses the table lookup
                // only when that is empty.
                if (!string.IsNullOrEmpty(n.Name)) return n.Name;
                string nm = L2.Data.L2text.Names.Npc(n.NpcId);
                return nm != "" ? nm : "NPC " + n.NpcId;
            }
            return o.Name;
        }

        // ---------- 挡着的载入画面 ----------
        // 启程、过传送门、下线回登录：不让角色长在半熟的地形上。
        // 目标图块和附近几块载完就放人，到上限也放人，剩下的后台补。
        private bool CoverOn => _coverStart >= 0f;

        /// <summary>
        /// l2x and l2y are map coordinates. They are turned into a block key the same way the
        /// streamer names its blocks.
        /// </summary>
        private void BeginCover(int l2x, int l2y, string why)
        {
            string key = WorldStreamer.Name(WorldStreamer.BlockX(l2x), WorldStreamer.BlockY(l2y));
            // No cover is shown when the block is loaded and nothing near it is still waiting.
            if (_world != null && _world.Loaded.TryGetValue(key, out var blk) && blk.Done && !_world.NearPending(l2x, l2y))
                return;   // 目标图块已经能站，不用挡

            // While a cover is already up, only the target and reason change. The timer and frame
            // statistics keep running from the first start.
            if (CoverOn) { _coverBlock = key; _coverWhy = why; return; }
            _coverStart = UnityEngine.Time.realtimeSinceStartup;
            _coverBlock = key;
            _coverWhy = why;
            _coverFrames = 0;
            _coverWorst = 0f;
            // Raises the per-frame loading budget and the look-ahead while the cover hides the
            // screen. TickCover puts both back to 6 and 2.
            if (_world != null) _world.BudgetMs = CoverBudgetMs;
            MapPlacer.Ahead = 16;
        }

        /// <summary>挡着的放人：目标图块和脚下附近几块都载完，或挡到上限。</summary>
        private void TickCover()
        {
            // _coverStart is set to -1 when the cover lifts, so CoverOn turns false.
            if (!CoverOn) return;
            _coverFrames++;
            _coverWorst = UnityEngine.Mathf.Max(_coverWorst, UnityEngine.Time.unscaledDeltaTime);
            var me = _s.World.Me;
            // Ready means the target block is Done and no nearby block around the player is still
            // waiting. If the player object does not exist yet, only the block counts.
            bool ready = _world != null && _world.Loaded.TryGetValue(_coverBlock, out var blk)
                && blk.Done && (me == null || !_world.NearPending(me.X, me.Y));
            float waited = UnityEngine.Time.realtimeSinceStartup - _coverStart;
            // The cover stays until the blocks are ready or CoverMax seconds of real time have
            // passed.
            if (!ready && waited < CoverMax) return;
            UnityEngine.Debug.Log(string.Format(
                "[载入画面] {0} {1}：{2:0.0} 秒放人（{3}）｜{4} 帧、最慢一帧 {5:0} 毫秒",
                _coverWhy, _coverBlock, waited, ready ? "脚下和雾内旁边几块都载完" : "到 10 秒上限，剩下的后台补",
                _coverFrames, _coverWorst * 1000f));
            // Lifts the cover first, then brings streaming back to its normal pace.
            _coverStart = -1f;
            if (_world != null) _world.BudgetMs = 6f;
            MapPlacer.Ahead = 2;
        }

        /// <summary>挡着时的画面：整屏涂黑，再铺登录背景。</summary>
        private void CoverGui()
        {
            // Paints the whole screen black by tinting the white texture. The previous GUI colour
            // is saved and put back, so later GUI drawing keeps its own colour.
            var scr = new UnityEngine.Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
            var prev = UnityEngine.GUI.color;
            UnityEngine.GUI.color = UnityEngine.Color.black;
            UnityEngine.GUI.DrawTexture(scr, UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = prev;
            ScreenBackground("登录背景");
        }

        // 帧间隔诊断：不挡着时某一帧超过 100 毫秒就记一行，说明这一帧里建了多少模型、碰撞面，地图在干什么。
        private void TickHitch()
        {
            // Unscaled time, so the check still works when the game is paused or time is scaled.
            float dt = UnityEngine.Time.unscaledDeltaTime;
            // _hkJob stays null until the first snapshot below, so the first frame never logs.
            if (!CoverOn && dt > 0.1f && _hkJob != null)
            {
                var why = new System.Collections.Generic.List<string>();
                // Each part compares a counter with the previous frame's snapshot, so the log
                // shows only the work done in the slow frame.
                if (ActorLoadClock.NpcN > _hkNpcN) why.Add(string.Format("NPC 模型 {0} 毫秒", ActorLoadClock.Npc - _hkNpc));
                if (ActorLoadClock.RaceN > _hkRaceN) why.Add(string.Format("种族模型 {0} 毫秒", ActorLoadClock.Race - _hkRace));
                if (ActorLoadClock.ArmorN > _hkArmorN) why.Add(string.Format("换装 {0} 毫秒／{1} 次", ActorLoadClock.Armor - _hkArmor, ActorLoadClock.ArmorN - _hkArmorN));
                if (ActorLoadClock.WeaponN > _hkWeaponN) why.Add(string.Format("武器 {0} 毫秒", ActorLoadClock.Weapon - _hkWeapon));
                if (StaticLod.ColliderCount > _hkCol) why.Add(string.Format("碰撞面 {0} 个", StaticLod.ColliderCount - _hkCol));
                UnityEngine.Debug.Log(string.Format("[卡顿] 一帧 {0:0} 毫秒｜地图：{1}｜{2}",
                    dt * 1000f, _hkJob, why.Count > 0 ? string.Join("、", why) : "人物模型、碰撞面都没动"));
            }
            // Snapshots are taken every frame, even when nothing is logged, so the next comparison
            // covers one frame only.
            _hkNpc = ActorLoadClock.Npc;
            _hkRace = ActorLoadClock.Race;
            _hkArmor = ActorLoadClock.Armor;
            _hkWeapon = ActorLoadClock.Weapon;
            _hkNpcN = ActorLoadClock.NpcN;
            _hkRaceN = ActorLoadClock.RaceN;
            _hkArmorN = ActorLoadClock.ArmorN;
            _hkWeaponN = ActorLoadClock.WeaponN;
            _hkCol = StaticLod.ColliderCount;
            // The map job text is recorded now and reported if the next frame is slow.
            _hkJob = _world != null ? _world.JobText : "-";
        }

        private void TickWorld()
        {
            // The cover and hitch checks run before any input or UI work in the frame.
            TickCover();
            TickHitch();

            // 键盘快捷键：按住 Alt
            bool alt = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftAlt) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightAlt);
            if (alt && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.T)) MenuPick("Character");   // Alt+T 人物窗
            if (alt && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.I)) MenuPick("Inventory");   // Alt+I 背包
            if (alt && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.R)) SystemPick("Macro");     // Alt+R 宏
            if (alt && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.B)) SystemPick("Board");     // Alt+B 公告板
            // Macros are timed on real time, not scaled game time.
            _s.Macros.Runner.Tick(UnityEngine.Time.realtimeSinceStartup);
            // 观察中把自己的模型藏起来，观察结束再打开
            if (_s.Screen.Observing || _obsOff.Count > 0)
            {
                // The loop runs while observing, and one more time after it ends so the hidden
                // renderers can be switched back on.
                var me = _ctl?.Me;
                if (!_s.Screen.Observing)
                {
                    foreach (var r in _obsOff) if (r != null) r.enabled = true;
                    _obsOff.Clear();
                }
                else if (me != null && UnityEngine.Time.time >= _obsNext)
                {
                    // Only renderers that are on get turned off and recorded. On the way out, only
                    // those are turned back on.
                    _obsNext = UnityEngine.Time.time + 0.5f;   // 换装后新长出来的渲染器也顺手藏掉
                    foreach (var r in me.GetComponentsInChildren<UnityEngine.Renderer>(true))
                        if (r.enabled) { r.enabled = false; _obsOff.Add(r); }
                }
            }
            // Runs every frame.
            L2.Actor.Presence.NpcModels.Trim();
            L2.Actor.Presence.ArmorModels.Trim();
            L2.Actor.Effects.FxLibrary.Trim();

            // 名牌跟着画面显示等级淡出：有 LOD 的跟 LOD 走，没 LOD 的按角色名字距离淡出
            var tiers = L2.World.Render.DisplayTiers.Current;
            UnityEngine.Vector3 camPos = _cam.transform.position;
            // Plates whose view is gone or destroyed are skipped, not removed.
            foreach (var kv in _plateOf)
            {
                if (!_dir.Views.TryGetValue(kv.Key, out var v) || v == null) continue;
                var p = kv.Value;
                if (v.Lod != null) p.Alpha = v.Lod.NameAlpha;
                else
                {
                    float eD = UnityEngine.Vector3.Distance(camPos, v.transform.position);
                    // Fades across ±10% of the tier's name distance. For example, with CharName
                    // 1000 the plate goes from full at 900 to none at 1100.
                    p.Alpha = 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(tiers.CharName * 0.9f, tiers.CharName * 1.1f, eD));
                }
                // 别人的名牌（不是自己、不是选中的）：900~1100 单位之间再淡到 0
                if (v.Obj is L2.State.Objects.PlayerObject && v.Obj != _s.World.Me && p != _plates.Selected)
                {
                    float pD = UnityEngine.Vector3.Distance(camPos, v.transform.position);
                    // Takes the lower of the two fades. For example, at 1000 units the smoothstep
                    // of 0.5 is 0.5, so the alpha is at most 0.5.
                    p.Alpha = UnityEngine.Mathf.Min(p.Alpha, 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(900f, 1100f, pD)));
                }
                if (v.Obj is L2.State.Objects.PlayerObject np)
                {
                    // 称号、招牌会变：字不同就重排
                    string ranked = Label(np);
                    // Retext runs only when the text really changed.
                    if (p.Text != ranked) { p.Text = ranked; _plates.Retext(p); }
                    p.Scale = np.StoreOpen ? 1.5f : 1f;
                    // Store plates get a top-line colour by kind: coin stores first, then buying
                    // (3), then set sale (8), then other selling. TopToLast is also turned on.
                    if (np.StoreOpen) { p.TopColor = CoinStore(np) ? new UnityEngine.Color(1f, 0.38f, 0.32f) :
                        np.StoreType == 3 ? new UnityEngine.Color(1f, 0.9f, 0.4f) :
                        np.StoreType == 8 ? new UnityEngine.Color(1f, 0.26f, 0.12f) :
                        new UnityEngine.Color(1f, 0.6f, 0.9f);
                        p.TopToLast = true;
                        p.Color = NameTint(np); }
                    else if (np != _s.World.Me)
                    {
                        // 别人：称号行用服务器给的称号色
                        p.TopToLast = false;
                        p.Color = NameTint(np);
                        p.TopColor = string.IsNullOrEmpty(np.Title) ? (UnityEngine.Color?)null : Bgr(np.TitleColor);
                    }
                    else { if (p.TopToLast) { p.TopToLast = false; p.TopColor = null; } p.Color = NameTint(np); }   // 自己的颜色随 karma 变化
                    p.Box = np.StoreOpen;
                }
            }

            // HUD
            var me2 = _s.World.Me;
            var my = _s.World.My;
            _hud.Cp = my.CurCp;
            // The max is kept at 1 or more, so a zero max never reaches the HUD.
            _hud.CpMax = UnityEngine.Mathf.Max(1, my.MaxCp);
            _hud.ExpPct = (float)my.ExpPct;
            // Vitality is scaled against 20000. For example, 10000 gives 0.5.
            _hud.Vitality = UnityEngine.Mathf.Clamp01(my.Vitality / 20000f);
            _hud.MyLevel = me2.Level;
            _hud.Hp = me2.CurHp;
            _hud.HpMax = UnityEngine.Mathf.Max(1, me2.MaxHp);
            _hud.Mp = me2.CurMp;
            _hud.MpMax = UnityEngine.Mathf.Max(1, me2.MaxMp);
            // 目标
            _hud.HasTarget = _s.Target.MyTargetId != 0 && _s.World.All.ContainsKey(_s.Target.MyTargetId);
            if (_hud.HasTarget)
            {
                var tgt = _s.World.All[_s.Target.MyTargetId];
                _hud.TargetName = PureName(tgt);
                _hud.TargetIsMonster = tgt is L2.State.Objects.NpcObject tn && tn.Attackable;
                // A target with no max HP shows as 1/1, a full bar.
                _hud.TargetHp = tgt.MaxHp > 0 ? tgt.CurHp : 1;
                _hud.TargetHpMax = tgt.MaxHp > 0 ? tgt.MaxHp : 1;
            }
        }

        private void UseSlot(int i)
        {
            // Only slot 0 does anything. It attacks the current target and starts that slot's
            // cooldown. Any other index returns without doing anything.
            if (i == 0)
            {
                int t = _s.Target.MyTargetId;
                if (t == 0) { AddChat("先选一个目标"); return; }
                CombatRequests.Attack(_s, t, false);
                _hud.StartCooldown(0);
                return;
            }
        }

        // ---------- NPC 对话 ----------
        private void OnNpcHtml()
        {
            if (_dlg == null) return;
            string title = "";
            // The title is the plate label on one line. It stays empty when the NPC is not in the
            // world.
            if (_s.World.All.TryGetValue(_s.Npc.NpcObjectId, out var npc))
                title = Label(npc).Replace("\n", " ");
            // 留一份最后一页对话，写不进去就算了
            try
            {
                // Any error while writing the file is swallowed, so the dialog below still opens.
                System.IO.File.WriteAllText(System.IO.Path.Combine(TestSettings.Root, "对话页-最后一页.html"), _s.Npc.Html ?? "");
            }
            catch
            {
            }
            _dlg.Wide = false;
            _dlg.Show(title, _s.Npc.Html);
        }

        // ---------- 窗之间的叠放 ----------
        /// <summary>把一扇窗提到最前（_zOrder 末尾在最前面）。</summary>
        private void Front(string k) { if (_zOrder.Remove(k)) _zOrder.Add(k); }

        /// <summary>
        /// Hit-tests the fixed windows by key. Unknown keys return false.
        /// </summary>
        private bool BaseHit(string k, UnityEngine.Vector2 p)
        {
            switch (k)
            {
                case "选单": return _menu.ScreenRect.Contains(p);
                case "聊天":
                    // On mobile, only the chat's touch rectangles count, not the whole window.
                    if (!UnityEngine.Application.isMobilePlatform) return _chatWnd.ScreenRect.Contains(p);
                    foreach (var r in _chatWnd.TouchRects)
                        if (r.Contains(p)) return true;
                    return false;
                case "快捷栏": return _bar.ScreenRect.Contains(p);
                case "队伍": return _partyWnd.ScreenRect.Contains(p)
                    || _partyWnd.PetRect.Contains(p) || _partyWnd.BuffRect.Contains(p);
            }
            return false;
        }
    }
}
