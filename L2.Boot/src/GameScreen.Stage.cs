/*
 * Drives the character-select preview stage and the switch into the game world for GameScreen,
 * along with small helpers for chat, offline state and teardown. ShowPreview builds a model under
 * the stage object that SetupStage creates, frames the camera to the model's measured bone height,
 * and arms FixPreviewFacing, which later estimates the upper-body orientation and corrects the
 * yaw. PreviewTurnGui and Update then turn that same root. BuildWorld is a coroutine: it
 * prefetches models for every object already in the world state, creates the streaming, audio,
 * actor, HUD and control components through Make, and wires their callbacks to session state. It
 * then sets Step.World and hands off to LoadSceneAfterEntry. TearDown disposes both connections,
 * destroys every object in _made, resets the fields and returns to the login stage.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using L2.Net;
using L2.Data;
using L2.State;
using L2.State.Lobby;
using L2.State.Objects;
using L2.State.Chat;
using L2.Actor.Presence;
using L2.World.Coords;
using L2.World.Map;
using L2.World.Render;
using L2.UI.Hud;

namespace L2.Boot
{
    public sealed partial class GameScreen : MonoBehaviour
    {
        /// <summary>
        /// Turns a system-message parameter into display text by looking up NPC, item and skill
        /// names in L2text.Names. An empty lookup result, or any other parameter type, falls back
        /// to p.ToString().
        /// </summary>
        static string ParamText(SmParam p)
        {
            switch (p.Type)
            {
                case SmParamType.NpcName:
                    { string nm = L2text.Names.Npc((int)p.Number - 1000000);
                      return nm != "" ? nm : p.ToString(); }
                case SmParamType.ItemName:
                case SmParamType.ItemName2:
                    { string nm = L2text.Names.Item((int)p.Number);
                      return nm != "" ? nm : p.ToString(); }
                case SmParamType.SkillName:
                    { string nm = p.Numbers != null && p.Numbers.Length > 0 ? L2text.Names.Skill(p.Numbers[0]) : "";
                      return nm != "" ? nm : p.ToString(); }
                default:
                    return p.ToString();
            }
        }

        /// <summary>
        /// Keeps the local history capped at 30 lines by dropping the oldest after each add, so the
        /// 31st line evicts the first. The chat window receives every line whatever the cap.
        /// </summary>
        void AddChat(string line)
        {
            _chat.Add(line);
            if (_chat.Count > 30) { _chat.RemoveAt(0); }
            _chatWnd.Add(-1, line);
        }

        /// <summary>
        /// Only the first reason is recorded; later calls return while _offline is set, until
        /// TearDown clears it.
        /// </summary>
        void GoOffline(string why)
        {
            if (_offline != null) { return; }
            _offline = why;
            UnityEngine.Debug.Log("[游戏] 离线：" + why);
        }

        /// <summary>
        /// Resets everything built for a session. Dispose exceptions are swallowed so one failing
        /// connection cannot stop the rest of the reset.
        /// </summary>
        void TearDown()
        {
            _tearing = true;
            try { _game?.Dispose(); } catch { }
            try { _login?.Dispose(); } catch { }
            _game = null; _s = null; _login = null;
            // Stops any still-running coroutine, such as BuildWorld, before the objects it fills
            // are destroyed below.
            StopAllCoroutines();
            // Entries are null-checked because Unity objects in the list may already have been
            // destroyed.
            foreach (var g in _made) { if (g != null) { Destroy(g); } }
            _made.Clear(); _plateOf.Clear(); _chat.Clear();
            _world = null; _crowd = null; _dir = null; _plates = null;
            _hud = null;
            _dlg = null; _ctl = null;
            _amb = null; _music = null;
            RenderSettings.fog = false;
            DisplayTiers.ClearEye();
            _offline = null; _step = Step.Login; _status = ""; _tearing = false;
            // SetupStage returns early if a stage still exists, otherwise it rebuilds it and
            // restores the preview camera for the login step.
            SetupStage();
        }


        /// <summary>
        /// Idempotent: it does nothing while _stage exists. Clearing _previewKey forces the next
        /// ShowPreview call to build a new model.
        /// </summary>
        void SetupStage()
        {
            if (_stage != null) { return; }
            _stage = new GameObject("预览台");
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.08f, 0.09f, 0.12f);
            _cam.transform.position = new Vector3(0f, 32f, 150f);
            _cam.transform.LookAt(new Vector3(0f, 26f, 0f));
            _cam.farClipPlane = 2000f;
            RenderSettings.fog = false;
            _previewKey = null;
        }

        /// <summary>
        /// Picks the body-part slot list by whether p is the local player, then reads each slot's
        /// display id. Slot indexes past the end of PaperdollDisplay give 0, so with a 10-entry
        /// array a part index of 12 yields id 0. The prefetch is keyed by race, sex and base class.
        /// </summary>
        void PrefetchArmor(PlayerObject p)
        {
            int[] parts = p == _s.World.Me ? L2.Actor.Presence.ArmorModels.UserInfoBody : L2.Actor.Presence.ArmorModels.CharInfoBody;
            var ids = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++) { ids[i] = parts[i] < p.PaperdollDisplay.Length ? p.PaperdollDisplay[parts[i]] : 0; }
            L2.Actor.Presence.ArmorModels.Prefetch(L2.Actor.Presence.RaceModels.Key(p.Race, p.Sex, p.BaseClass), ids);
        }

        /// <summary>角色列表里那一副的真实身体件。</summary>
        static int[] ArmorOf(CharSlot c)
        {
            // Unlike PrefetchArmor there is no bounds check, so Paperdoll must have an entry for
            // every index in UserInfoBody.
            int[] pd = c.Paperdoll; int[] parts = L2.Actor.Presence.ArmorModels.UserInfoBody;
            var ids = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++) { ids[i] = pd[parts[i]]; }
            return ids;
        }

        /// <summary>
        /// Runs once per loaded preview, and only after 0.4 s have passed since ShowPreview set
        /// _pvFixAt. It is marked done before the sample checks, so a rejected estimate is not
        /// retried and _pvFix stays 0. Bones are taken in root-local space, skipping weapon, shield
        /// and bow bones.
        /// </summary>
        void FixPreviewFacing()
        {
            if (_preview == null || _pvFixDone || _pvFixAt < 0f || Time.time - _pvFixAt < 0.4f) { return; }

            _pvFixDone = true;
            Transform root = _preview.transform.parent;
            var pts = new List<Vector3>();
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (KeyValuePair<string, Transform> kv in _preview.Bones)
            {
                if (kv.Value == null) { continue; }
                if (kv.Key.Contains("Weapon") || kv.Key.Contains("Shield") || kv.Key.Contains("Bow")) { continue; }
                Vector3 p = root.InverseTransformPoint(kv.Value.position);
                pts.Add(p);
                lo = Mathf.Min(lo, p.y); hi = Mathf.Max(hi, p.y);
            }
            // At least 6 bones spanning one unit of height are required before a band can be
            // chosen.
            if (pts.Count < 6 || hi - lo < 1f) { return; }

            // Uses the band from 62% to 88% of the bone height; with lo 0 and hi 100 that is y 62
            // to 88. At least 4 bones must fall inside it.
            float y0 = lo + (hi - lo) * 0.62f;
            float y1 = lo + (hi - lo) * 0.88f;
            float cx = 0f, cz = 0f; int n = 0;
            foreach (Vector3 p in pts)
            {
                if (p.y >= y0 && p.y <= y1) { cx += p.x; cz += p.z; n++; }
            }
            if (n < 4) { return; }
            cx /= n; cz /= n;
            // Accumulates the horizontal covariance of the band's bones around their centroid.
            float sxx = 0f, szz = 0f, sxz = 0f;
            foreach (Vector3 p in pts)
            {
                if (p.y >= y0 && p.y <= y1)
                {
                    float dx = p.x - cx, dz = p.z - cz;
                    sxx += dx * dx; szz += dz * dz; sxz += dx * dz;
                }
            }

            // 0.5·atan2(2sxz, sxx−szz) is the principal-axis angle of the band's spread in the x/z
            // plane. Subtracting PreviewBaseYaw and wrapping with Repeat(…+90, 180)−90 keeps the
            // fix in [−90, 90). With base yaw 0, an axis of 30° gives 30, and 150° gives
            // Repeat(240,180)−90 = −30.
            float fix = Mathf.Repeat(0.5f * Mathf.Atan2(2f * sxz, sxx - szz) * Mathf.Rad2Deg - PreviewBaseYaw + 90f, 180f) - 90f;

            _pvFix = fix;
            // The same base + fix + user yaw composition is reapplied by PreviewTurnGui and
            // ShowPreview, so _pvFix persists until the next load.
            root.rotation = Quaternion.Euler(0f, PreviewBaseYaw + _pvFix + _pvYaw, 0f);
            UnityEngine.Debug.Log(string.Format("[选角预览] {0} 面向修正 {1:0}°", _previewKey, fix));
        }

        /// <summary>
        /// Holding either button turns the model at 120° per second. Dragging inside the preview
        /// area above the buttons turns it 0.5° per pixel, and the drag event is consumed.
        /// </summary>
        void PreviewTurnGui(float areaW)
        {
            if (_preview == null) { return; }

            float bw = 110f * _uiScale, bh = 80f * _uiScale;
            float cx = areaW * 0.5f, by = Screen.height - bh - 40f * _uiScale;
            if (GUI.RepeatButton(new Rect(cx - bw - 10f * _uiScale, by, bw, bh), "左转", _btn)) { _pvYaw += 120f * Time.deltaTime; }
            if (GUI.RepeatButton(new Rect(cx + 10f * _uiScale, by, bw, bh), "右转", _btn)) { _pvYaw -= 120f * Time.deltaTime; }
            Event ev = Event.current;
            if (ev.type == EventType.MouseDrag && ev.mousePosition.x < areaW && ev.mousePosition.y < by)
            {
                _pvYaw -= ev.delta.x * 0.5f;
                ev.Use();
            }
            // Sets the rotation absolutely from base, fix and user yaw on each GUI call, rather
            // than adding to the current rotation.
            _preview.transform.parent.rotation = Quaternion.Euler(0f, PreviewBaseYaw + _pvFix + _pvYaw, 0f);
        }

        /// <summary>
        /// Called repeatedly with the wanted model. A change in pose, weapons or armor clears
        /// _previewKey so the key comparison below forces a rebuild. Armor is compared as a joined
        /// string, e.g. {1,2,3} becomes "1,2,3".
        /// </summary>
        void ShowPreview(string key, int rItem = 0, int lItem = 0, int[] armor = null, int poseR = -1, int poseL = -1)
        {
            if (poseR != _pvPoseR || poseL != _pvPoseL) { _pvPoseR = poseR; _pvPoseL = poseL; _previewKey = null; }
            string armorKey = armor == null ? "" : string.Join(",", armor);
            if (rItem != _pvR || lItem != _pvL || armorKey != _pvArm)
            { _pvR = rItem; _pvL = lItem; _pvArm = armorKey; _pvArmor = armor; _previewKey = null; }
            if (_stage == null) { SetupStage(); }
            if (key == _previewKey && _preview != null) { return; }

            if (key != _previewKey) { _previewKey = key; _previewTries = 0; }
            // Each key gets at most 3 load attempts; the counter resets only when the key changes.
            if (_previewTries >= 3) { return; }
            _previewTries++;
            // Destroys the whole previous root, not just the model, since each attempt creates a
            // new root.
            if (_preview != null) { Destroy(_preview.transform.parent.gameObject); }
            _preview = null;

            var root = new GameObject("预览人物");
            root.transform.SetParent(_stage.transform, false);
            root.transform.rotation = Quaternion.Euler(0f, PreviewBaseYaw + _pvFix + _pvYaw, 0f);
            // An exception leaves _preview null and falls through to the failure path below.
            try { _preview = L2.Actor.Presence.RaceModels.Preview(key, root.transform, rItem, lItem, _pvArmor, _pvPoseR, _pvPoseL); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[选角预览] " + key + " 出错：" + e.Message); }

            if (_preview == null)
            {
                _previewNote = string.Format("（{0} 模型载入失败，第 {1} 次）", key, _previewTries);
                UnityEngine.Debug.LogWarning("[选角预览] " + _previewNote);
                Destroy(root);
                return;
            }

            // Resets the facing correction and timestamps the load so FixPreviewFacing samples
            // this model after its delay.
            _pvFix = 0f;
            _pvFixDone = false;
            _pvFixAt = Time.time;

            // The rotation omits _pvFix here, which matches the fix just being reset to 0.
            root.transform.rotation = Quaternion.Euler(0f, PreviewBaseYaw + _pvYaw, 0f);

            // Measures the world-space height range of all bones to frame the camera.
            float low = float.MaxValue, high = float.MinValue;
            foreach (Transform b in _preview.Bones.Values)
            {
                if (b == null) { continue; }
                float y = b.position.y;
                if (y < low) { low = y; }
                if (y > high) { high = y; }
            }
            bool measured = high > low;
            // span = max(20, (high − min(low, rootY))·1.12), or 50 when nothing was measured. With
            // the root at y 0 and bones from 0 to 60, span is 67.2.
            float span = measured ? Mathf.Max(20f, (high - Mathf.Min(low, root.transform.position.y)) * 1.12f) : 50f;
            _pvLo = measured ? Mathf.Min(low, root.transform.position.y) : 0f;
            _pvHi = measured ? high + (high - _pvLo) * 0.07f : 50f;
            Vector3 center = new Vector3(0f, root.transform.position.y + span * 0.5f, 0f);
            // Chooses the distance at which half the span fills half the vertical field of view,
            // then adds 35% margin. With a 60° FOV and span 67.2 that is 33.6/0.577·1.35 ≈ 78.6,
            // and the camera sits 8% of the span above the center.
            float dist = (span * 0.5f / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * 1.35f;
            _cam.transform.position = center + new Vector3(0f, span * 0.08f, dist);
            _cam.transform.LookAt(center);
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.08f, 0.09f, 0.12f);
            _cam.farClipPlane = 2000f;
            RenderSettings.fog = false;
            _previewNote = "";
            UnityEngine.Debug.Log(string.Format("[选角预览] {0}：身高 {1:0}、镜头距离 {2:0}", key, span, dist));
        }

        void Update()
        {
            // The player counts as underground when a ground height is known and their Z is more
            // than 150 below it. Both water and world rendering receive that flag.
            if (_world != null && _s != null && _s.World != null && _s.World.Me != null)
            {
                PlayerObject me = _s.World.Me;
                float? gy = _world.HeightAt(me.X, me.Y);
                bool under = gy != null && me.Z < gy.Value - 150f;
                WaterSurface.SetUnderground(under);
                _world.SetUnderground(under);
            }

            // Leaving the character list or creation steps disables the preview camera, closes
            // both lobbies and allows the lobby to be tried again later.
            if (_pvCam != null && _pvCam.enabled && _step != Step.Chars && _step != Step.Create) { _pvCam.enabled = false; }
            if (_lobby != null && _step != Step.Chars && _step != Step.Create) { _lobby.Close(); _lobby = null; }
            if (_step != Step.Chars && _step != Step.Create) { _lobbyTried = false; }
            if (_create != null && _step != Step.Create) { CloseCreateLobby(); }
            _lobby?.Tick();
            // The game connection is pumped before the world tick below, so the tick sees this
            // frame's updates.
            _game?.Pump(200);

            // Outside the world step the preview root spins at 12° per second.
            if (_preview != null && _step != Step.World)
            {
                _preview.transform.parent.Rotate(0f, 12f * Time.deltaTime, 0f);
            }

            if (_step == Step.World)
            {
                // World ticks wait until the player's own object exists.
                if (_s?.World.Me != null)
                {
                    TickWorld();
                    RepeatTick();
                    SlotIcon.Remember(_s);
                }
            }
        }

        IEnumerator BuildWorld()
        {
            _actorsInitialized = false;
            _step = Step.Entering;
            _status = "载入地图 …";
            // Yields one frame so the loading status can show before the heavy setup begins.
            yield return null;

            // _preview is cleared with the stage because its root was a child of the stage.
            if (_stage != null) { Destroy(_stage); _stage = null; _preview = null; }

            PlayerObject me = _s.World.Me;
            // Race keys are collected into a set so each distinct model set is prefetched once.
            var uniqRaces = new HashSet<string>();
            foreach (WorldObject o in _s.World.All.Values)
            {
                PlayerObject pp = o as PlayerObject;
                if (pp != null) { uniqRaces.Add(L2.Actor.Presence.RaceModels.Key(pp.Race, pp.Sex, pp.BaseClass)); }
            }
            L2.Actor.Presence.RaceModels.Prefetch(uniqRaces);
            UnityEngine.Debug.Log(string.Format("[载入画面] 后台先读种族模型 {0} 族", uniqRaces.Count));
            var uniqNpc = new HashSet<int>();
            foreach (WorldObject o in _s.World.All.Values)
            {
                NpcObject nn = o as NpcObject;
                if (nn != null) { uniqNpc.Add(nn.NpcId); }
            }
            L2.Actor.Presence.NpcModels.Prefetch(uniqNpc);
            foreach (WorldObject o in _s.World.All.Values)
            {
                PlayerObject pp = o as PlayerObject;
                if (pp != null) { PrefetchArmor(pp); }
            }

            // Puts the coordinate origin at the player's X/Y so Unity positions near the player
            // stay small.
            WorldCoords.SetOrigin(me.X, me.Y, 0);
            Vector3 pos = WorldCoords.ToUnity(me.X, me.Y, me.Z);
            Quaternion rot = Quaternion.Euler(18f, WorldCoords.HeadingToYaw(me.Heading), 0f);
            // Starts the camera 45 units up and 300 units behind the player's heading, pitched 18°
            // down.
            _cam.transform.SetPositionAndRotation(pos + Vector3.up * 45f - rot * Vector3.forward * 300f, rot);

            string ClientData = TestSettings.ClientData;
            RenderQuality.Apply(_cam);
            // When no sky dome is applied, the camera clears to the current fog color.
            if (SkyDome.Apply(ClientData, _sun, _cam) == null)
            {
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = _fog;
            }

            _world = Make("地图块").AddComponent<WorldStreamer>();
            _world.ClientData = ClientData; _world.Cam = _cam; _world.Sun = _sun; _world.Ring = 1;
            if (UnityEngine.Object.FindAnyObjectByType<AudioListener>() == null) { _cam.gameObject.AddComponent<AudioListener>(); }
            _amb = Make("环境音").AddComponent<AmbientSounds>();
            _amb.ClientData = ClientData;
            _amb.Cam = _cam;
            _music = Make("背景音乐").AddComponent<MusicZones>();
            _music.ClientData = ClientData;

            // Names the block containing the player; when that block loads with a fog color, that
            // color replaces _fog.
            string homeName = WorldStreamer.Name(WorldStreamer.BlockX(me.X), WorldStreamer.BlockY(me.Y));
            _world.OnLoaded += blk =>
            {
                _amb.AddBlock(blk.Name);
                _music.AddBlock(blk.Name);
                if (blk.Name == homeName && blk.Terrain != null && blk.Terrain.FogColor != null)
                {
                    _fog = blk.Terrain.FogColor.Value;
                    DisplayTiers.ApplyFog(_cam, _fog);
                }
            };
            _world.OnWarmed += n => { _amb.AddBlock(n); _music.AddBlock(n); };
            var doors = Make("门").AddComponent<DoorView>();
            doors.ClientData = ClientData; doors.Streamer = _world; doors.S = _s; doors.Cam = _cam;
            var ship = Make("船").AddComponent<VehicleView>();
            ship.ClientData = ClientData; ship.S = _s;
            _vehicles = ship;
            // Caches one source rig per skeleton file, including null for a missing file, so a
            // missing file is not searched again. Source rigs stay inactive and persist across
            // scene loads. Each spawn clones one and loops its "Wait" clip if it has one.
            var airRigs = new Dictionary<string, L2.Actor.Model.CharacterRig>();
            L2.World.Map.VehicleView.SkelSpawn = (skFile, skParent) =>
            {
                L2.Actor.Model.CharacterRig src;
                if (!airRigs.TryGetValue(skFile, out src))
                {
                    src = null;
                    string path = Path.Combine(ClientData, skFile);
                    if (File.Exists(path))
                    {
                        src = L2.Actor.Model.CharacterRig.Build(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(skFile), null, null);
                        src.gameObject.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(src.gameObject);
                    }
                    else { UnityEngine.Debug.LogWarning("[船] 找不到 " + path); }
                    airRigs[skFile] = src;
                }
                if (src == null) { return null; }
                L2.Actor.Model.CharacterRig rig = L2.Actor.Model.CharacterRig.Clone(src, skParent);
                rig.transform.localPosition = Vector3.zero;
                rig.transform.localRotation = Quaternion.identity;
                rig.gameObject.SetActive(true);
                string clip = rig.FindClip("Wait");
                if (clip != null) { rig.Play(clip, true, true, 0f); }
                return rig.gameObject;
            };
            L2.World.Map.VehicleView.FxSpawn = (n, parent, local) =>
            {
                GameObject fx = L2.Actor.Effects.FxLibrary.Spawn(n, parent.TransformPoint(local), parent.rotation, 1e9f, 1f, 1f);
                // The effect is reparented with its world position kept, so it follows the
                // vehicle.
                if (fx != null) { fx.transform.SetParent(parent, true); }
                return fx;
            };
            L2.World.Map.VehicleView.FxStop = fx => L2.Actor.Effects.FxLibrary.Stop(fx);

            DisplayTiers.ApplyFog(_cam, _fog);
            DisplayTiers.Changed += OnTier;

            _crowd = Make("人物").AddComponent<CrowdLod>();
            _crowd.Cam = _cam;
            _plates = Make("名字牌").AddComponent<NamePlates>();
            _plates.Cam = _cam;
            // Walls for the plates are tested on layer 30 only.
            _plates.WallMask = 1 << 30;
            Make("名字贴片").AddComponent<NameMarks>().Plates = _plates;

            _dir = Make("角色们").AddComponent<ActorDirector>();
            _dir.Crowd = _crowd;
            _dir.Ground = (x, y) => _world != null ? _world.HeightAt(x, y) : (float?)null;
            _dir.Geo = StandY;
            _dir.OnSpawned = AddPlate;
            // Removes the name plate of an object that leaves the world and forgets its mapping.
            _s.World.Disappeared += id => { NamePlates.Plate p; if (_plateOf.TryGetValue(id, out p)) { _plates?.Remove(p); _plateOf.Remove(id); } };
            _s.World.Changed += o =>
            {
                PlayerObject pa = o as PlayerObject;
                if (pa != null)
                {
                    string raceKey = L2.Actor.Presence.RaceModels.Key(pa.Race, pa.Sex, pa.BaseClass);
                    // _raceAsked makes each race key prefetch once, even though Changed fires
                    // repeatedly.
                    if (_raceAsked.Add(raceKey)) { L2.Actor.Presence.RaceModels.Prefetch(new[] { raceKey }); }
                    PrefetchArmor(pa);
                }
                // A teleport is acted on only when the position differs from the last handled
                // teleport. It then prioritizes the destination block, covers the screen and
                // closes any open NPC dialog.
                if (o == _s.World.Me && o.LastMoveKind == "TeleportToLocation" && _world != null && (o.X != _tpX || o.Y != _tpY))
                {
                    _tpX = o.X; _tpY = o.Y;
                    _world.Prioritize(WorldStreamer.BlockX(o.X), WorldStreamer.BlockY(o.Y));
                    BeginCover(o.X, o.Y, "传送");
                    if (_dlg != null && _dlg.Visible) { _dlg.Close(); }
                }
            };
            // Highlights the target's plate; id 0 or an object without a plate clears the
            // highlight.
            _s.Target.Changed += id => { if (_plates != null) { NamePlates.Plate p; _plates.Selected = id != 0 && _plateOf.TryGetValue(id, out p) ? p : null; } };
            _music.PlayerPos = () => _ctl?.Me != null ? _ctl.Me.transform.position : _cam.transform.position;

            _hud = Make("战斗画面").AddComponent<HudView>();
            _hud.ShowCp = true;
            _stWnd.ClassName = id => L2text.Names.Class(id);
            _stWnd.Henna = _s.Henna.Bonus;

            _invWnd.ItemName = id => L2text.Names.Item(id);
            // The first matching window state wins: enchant target, enchant support (Type2 5 whose
            // name contains a fixed substring), refine target, refiner, augmentation cancel,
            // attribute enchant, and otherwise a plain use. With the enchant window open, a Type2
            // 1 item becomes the enchant target instead of being used.
            _invWnd.OnUse = it =>
            {
                if (_s.EnchantItem.Open && it.Type2 >= 0 && it.Type2 <= 2)
                {
                    L2.State.Items.EnchantItemRequests.PutTarget(_s, it.ObjectId);
                    return;
                }
                if (_s.EnchantItem.Open && _s.EnchantItem.TargetObj != 0 && it.Type2 == 5 && L2text.Names.Item(it.ItemId).Contains("辅助"))
                {
                    L2.State.Items.EnchantItemRequests.PutSupport(_s, it.ObjectId);
                    return;
                }
                if (_s.Refine.MakeOpen && _s.Refine.TargetObj == 0
                    && (it.Type2 == 0 || it.Type2 == 2))
                {
                    L2.State.Refine.RefineRequests.PutTarget(_s, it.ObjectId);
                    return;
                }
                if (_s.Refine.MakeOpen && _s.Refine.TargetObj != 0 && _s.Refine.RefinerObj == 0 && it.Type2 == 5)
                {
                    L2.State.Refine.RefineRequests.PutRefiner(_s, it.ObjectId);
                    return;
                }
                if (_s.Refine.CancelOpen && it.Augmentation != 0)
                {
                    L2.State.Refine.RefineRequests.PutCancelItem(_s, it.ObjectId);
                    return;
                }
                if (_s.Attribute.EnchantOpen && (it.Type2 == 0 || it.Type2 == 1))
                {
                    L2.State.Attribute.AttributeRequests.Enchant(_s, it.ObjectId);
                    return;
                }
                L2.State.Items.ItemRequests.Use(_s, it.ObjectId);
                AddChat("使用 " + ItemLabel(it));
            };

            // Reports whether the window behind a menu key is open; unknown keys report false.
            _menu.IsOn = k => k == "Character" ? _stWnd.Open
                : k == "Inventory" ? _invWnd.Open
                : k == "Skill" ? _skWnd.Open
                : k == "Action" ? _actWnd.Open
                : k == "SystemMenu" ? _sysWnd.Open
                : k == "Quest" ? _questWnd.Open
                : k == "Clan" ? _clanWnd.Open
                : k == "Map" ? _mapWnd.Open
                : false;
            WireUi();
            _menu.OnPick = MenuPick;
            _hud.MyName = me.Name;
            _hud.MyClass = L2.Actor.Presence.RaceModels.RaceName(me.Race);
            _hud.MyLevel = me.Level;
            _hud.SlotName[0] = "攻击";
            _hud.OnSlot = UseSlot;
            _hud.IsTyping = () => _chatWnd.Focused;
            _hud.OnClearTarget = () => L2.State.Target.TargetRequests.Cancel(_s);
            _hud.OnSelfClick = () => { if (_s.World.Me != null) { L2.State.Target.TargetRequests.Select(_s, _s.World.Me.ObjectId, false); } };
            _dlg = Make("NPC 对话").AddComponent<L2.UI.NpcDialog.NpcDialogView>();
            _dlg.OnAction = a => L2.State.Npc.NpcRequests.Click(_s, a);
            _dlg.Log = t => _s.Log(t);

            _ctl = Make("操作").AddComponent<GameControls>();
            _ctl.Cam = _cam;
            _ctl.S = _s;
            _ctl.Dir = _dir;
            _ctl.World = _world;
            _ctl.Yaw = WorldCoords.HeadingToYaw(me.Heading);
            _ctl.IsOverUi = OverUi;
            _ctl.Notice = AddChat;
            _ctl.IsTyping = () => _chatWnd.Focused;
            _ctl.Moved = RepeatCancel;
            _ctl.AlreadyOpen = id => _psWnd.Open && _s.Store.StoreId == id;
            _ctl.ForceAttack = () => _bar.ForceOn;
            // Yields the screen rect of the object's name plate, or null when it has none.
            _ctl.NameRect = id => { NamePlates.Plate pl; return _plateOf.TryGetValue(id, out pl) ? (Rect?)pl.ScreenRect : null; };

            var ground = Make("地上物品").AddComponent<GroundItemsView>();
            ground.Cam = _cam; ground.Plates = _plates;
            ground.Init(_s);
            var props = new ServerPropPick(_s, _cam, ClientData);
            var thrones = Make("王座坐姿").AddComponent<ThroneSeat>();
            thrones.S = _s; thrones.Dir = _dir; thrones.Props = props;
            // Ground items are picked first; a result of 0 means no hit and passes the pick to
            // server props.
            _ctl.PickExtra = (p, pad) => { int g = ground.Pick(p, pad); return g != 0 ? g : props.Pick(p, pad); };

            // Step.World is set only after all components are wired, because Update starts world
            // ticks once this step is set.
            _step = Step.World;
            _status = "场景载入中 …";
            BeginCover(me.X, me.Y, "进场");
            AddChat(string.Format("进入世界：{0}（{1}）Lv{2}", me.Name, L2.Actor.Presence.RaceModels.RaceName(me.Race), me.Level));
            UnityEngine.Debug.Log(string.Format("[游戏] 进入世界：{0} @({1},{2},{3})，周围 NPC {4}、玩家 {5}",
                me.Name, me.X, me.Y, me.Z, _s.World.CountNpcs(), _s.World.CountPlayers()));
            // Scene loading continues in a separate coroutine using the home block name and player
            // position.
            StartCoroutine(LoadSceneAfterEntry(ClientData, homeName, me.X, me.Y));
        }
    }
}
