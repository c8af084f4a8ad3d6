/*
 * Draws the character-select and character-create screens as immediate-mode GUI code that runs
 * once per OnGUI event. CharsGui opens the select lobby scene once, aims the camera at it, builds
 * the 3D paperdoll preview and equipment panel for the selected slot, and sends select,
 * create-templates, delete and relogin requests. CreateGui first closes the select lobby and its
 * preview stage, opens the create scene once, and feeds its dropdown values both to that scene's
 * models and to the create request. In both screens, mouse clicks that land on the server question
 * box are hidden from the widgets underneath, and the event's original type is restored before
 * that box draws. When the step changes away from Create, CreateGui closes the create lobby at its
 * own end.
 */
using System.Collections.Generic;
using L2.Actor.Model;
using L2.Data;
using L2.State;
using L2.State.Lobby;
using L2.UI.Windows;
using L2.World.Map;
using UnityEngine;

namespace L2.Boot
{
    /// <summary>选角与建角两屏（选角页/建角里）。</summary>
    public sealed partial class GameScreen
    {
        // ---- 选择角色 ----
        void CharsGui()
        {
            FixPreviewFacing();
            // 问话框（二次密码、改名）盖住的点击，选角页这次不吃（同世界画面的层）。
            Event ev = Event.current; EventType had = ev.type;
            if ((had == EventType.MouseDown || had == EventType.MouseUp) && _extra.Hit(ev.mousePosition)) ev.type = EventType.Ignore;
            if (!_lobbyTried)
            {
                // The flag is set before Open runs, so a lobby that fails to open (null) is not
                // retried on every event. CreateGui clears the flag when it closes the lobby.
                _lobbyTried = true;
                _lobby = LobbyView.Open(TestSettings.ClientData, "Lobby01-选角.json", float.NaN, float.NaN, 0f);
            }
            var chars = _s.Lobby.Characters;
            if (_cam != null)
            {
                if (_lobby != null)
                {
                    // With a lobby scene, the camera is snapped to the scene's stored pose on
                    // every event. Without one, it is parked far below the world at y -50000.
                    _cam.transform.SetPositionAndRotation(_lobby.CamPos, _lobby.CamRot);
                    _cam.farClipPlane = 20000f;
                    _cam.clearFlags = CameraClearFlags.SolidColor;
                    _cam.backgroundColor = Color.black;
                }
                else
                    _cam.transform.position = new Vector3(0, -50000f, 0);
            }
            // Only on Repaint: a 35% black overlay over the whole screen dims the lobby scene
            // behind the panels.
            if (_lobby != null && Event.current.type == EventType.Repaint)
            {
                var cOld = GUI.color;
                GUI.color = new Color(0, 0, 0, 0.35f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = cOld;
            }

            EquipPanel.Spread = 45f;
            EquipPanel.TwoHanded = L2.Actor.Presence.WeaponModels.TwoHanded;
            // The scale fits 419 layout units (the 373-tall panel plus 46 below it) into 80% of
            // the screen height, and the panel width into 55% of the width. The smaller of the two
            // wins. At a height of 1080 the height term is 864/419 ≈ 2.06.
            var s = Mathf.Min(Screen.height * 0.8f / 419f, Screen.width * 0.55f / EquipPanel.W);
            L2.UI.Common.L2Gui.BeginFrame(s);
            // o is the panel's top-left in scaled units. The panel is centred on 40% of the screen
            // width, and the 373 + 46 block is centred vertically.
            Vector2 o = new Vector2(Screen.width * 0.40f / s - EquipPanel.W / 2f,
                (Screen.height / s - 373 - 46) / 2f);

            CharSlot sel = null;
            if (chars.Count > 0)
            {
                // The clamp is needed because the character list can shrink between events, for
                // example after a delete.
                _sel = Mathf.Clamp(_sel, 0, chars.Count - 1);
                sel = chars[_sel];
                var p0 = sel.Paperdoll;
                var p = sel.Paperdoll;
                // Paperdoll entries 7 and 8 are the right- and left-hand items, as the log line
                // below labels them.
                ShowPreview(L2.Actor.Presence.RaceModels.Key(sel.Race, sel.Sex, sel.BaseClass), p0[7], p0[8], ArmorOf(sel), p[7], p[8]);
                if (_preview != null)
                {
                    L2.Actor.Presence.ArmorModels.SetLook(_preview, L2.Actor.Presence.RaceModels.Key(sel.Race, sel.Sex, sel.BaseClass), sel.HairStyle, sel.HairColor, sel.Face);
                }
                var wpLogin = p[7];
                L2.Actor.Effects.EnchantGlow.Set(_preview, wpLogin, sel.WeaponEnchant, false);
                L2.Actor.Effects.WeaponFlow.Set(_preview, wpLogin);
                if (_cam != null && _lobby == null) _cam.transform.position = new Vector3(0, -50000f, 0);   // 无地图 → 隐身休息
                var icons = SlotIcon.Real(sel.Name, sel.Paperdoll);
                var bySlot = new Dictionary<int, int>();
                // The log is written only when the selection changes, tracked through _pvLogSel.
                if (_sel != _pvLogSel)
                {
                    _pvLogSel = _sel;
                    Debug.Log($"[选角] {sel.Name} 右手 {sel.Paperdoll[7]}（{L2.Data.L2text.Names.Item(sel.Paperdoll[7])}）→ 格子画 {icons[7]}（{L2.Data.L2text.Names.Item(icons[7])}）、左手 {sel.Paperdoll[8]} → {icons[8]}");
                }
                // Icons come in panel order and are mapped to slot ids through OrderToSlot. Zero
                // means empty, and the first non-zero icon for a slot wins.
                for (int i = 0; i < icons.Length && i < EquipPanel.OrderToSlot.Length; i++)
                    if (icons[i] != 0 && !bySlot.ContainsKey(EquipPanel.OrderToSlot[i])) bySlot[EquipPanel.OrderToSlot[i]] = icons[i];
                if (_sel != _pvSelSeen) { _pvSelSeen = _sel; _pvYaw = 0; }   // 换人归零
                // Draw returns a turn direction. On Repaint it becomes 120 degrees per second of
                // yaw, so a step of 1 at 60 fps adds 2 degrees per frame.
                int step = EquipPanel.Draw(o, sel.Name, PanelModel(s), slot => bySlot.TryGetValue(slot, out int v) ? v : 0, null);
                if (Event.current.type == EventType.Repaint) _pvYaw += step * 120f * Time.deltaTime;
                // 拖动转模型：只在模型框里拖
                var pa = EquipPanel.ModelArea;
                // The model area is turned into screen pixels by offsetting it by o and
                // multiplying by s. Its height runs from pa.y down to 287 in panel units.
                var mr = new Rect((o.x + pa.x) * s, (o.y + pa.y) * s, pa.width * s, (287f - pa.y) * s);
                var e = Event.current;
                // Dragging turns the model half a degree per pixel, and a rightward drag lowers
                // the yaw. Using the event stops other controls from also seeing the drag.
                if (e.type == EventType.MouseDrag && mr.Contains(e.mousePosition)) { _pvYaw -= e.delta.x * 0.5f; e.Use(); }
                // The final yaw adds the base facing, the per-model correction and the user's
                // turn.
                if (_preview != null) _preview.transform.parent.rotation = Quaternion.Euler(0f, PreviewBaseYaw + _pvFix + _pvYaw, 0f);
                // 换人箭头在装备窗两侧
                float arr = 30f, rx = o.x + EquipPanel.W;
                float ay = o.y + 373 / 2f - arr / 2f;                              // 箭头高在窗正中
                var prevR = new Rect(o.x - arr - 14, ay, arr, arr);
                var nextR = new Rect(rx + 14, ay, arr, arr);
                bool prevHit = L2.UI.Common.L2Gui.Button(prevR, "");
                bool nextHit = L2.UI.Common.L2Gui.Button(nextR, "");
                GUI.DrawTexture(L2.UI.Common.L2Gui.Scr(new Rect(prevR.x + 7, prevR.y + 7, arr - 14, arr - 14)), Tri(true), ScaleMode.StretchToFill, true);
                GUI.DrawTexture(L2.UI.Common.L2Gui.Scr(new Rect(nextR.x + 7, nextR.y + 7, arr - 14, arr - 14)), Tri(false), ScaleMode.StretchToFill, true);
                // The larger hit area also counts, extending 10 units to each side of the arrow
                // and 30 above and below it. With arr 30 that area is 50 by 90.
                bool prev = prevHit || L2.UI.Common.L2Gui.Hit(L2.UI.Common.L2Gui.Scr(new Rect(prevR.x - 10, ay - 30, arr + 20, arr + 60)), false);
                bool next = nextHit || L2.UI.Common.L2Gui.Hit(L2.UI.Common.L2Gui.Scr(new Rect(nextR.x - 10, ay - 30, arr + 20, arr + 60)), false);
                if (prev)
                {
                    // Adding Count - 1 before the modulo steps back with wrap-around: with 3
                    // characters, 0 becomes 2. Switching only happens with more than one
                    // character, and it cancels a pending delete confirmation and the user's turn.
                    if (chars.Count > 1) { _sel = (_sel + chars.Count - 1) % chars.Count; _confirmDelete = false; _pvYaw = 0; }
                }
                if (next)
                {
                    if (chars.Count > 1) { _sel = (_sel + 1) % chars.Count; _confirmDelete = false; _pvYaw = 0; }
                }
            }
            else
            {
                // With no characters, the preview rig (the parent of _preview) is destroyed and
                // the key is cleared, so a later selection rebuilds the preview from scratch.
                if (_preview != null) { Destroy(_preview.transform.parent.gameObject); _preview = null; _previewKey = null; }
                if (_pvCam != null) _pvCam.enabled = false;
                EquipPanel.Draw(o, "", null, _ => 0, null);
                L2.UI.Common.L2Gui.Center(new Rect(o.x, o.y + 150, EquipPanel.W, 18), "还没有角色，请按「创造角色」", L2.UI.Common.L2Gui.TextGold);
            }
            if (_previewNote != "") GUI.Label(new Rect(30 * _uiScale, Screen.height * 0.45f, Screen.width * 0.6f, 80 * _uiScale), _previewNote, _mid);

            // 右侧角色选择窗
            float rx0 = o.x + EquipPanel.W + 14 + 30 + 26, rw = 150;
            // The window's x is the panel's right edge plus the 14 gap, the 30-wide arrow and 26
            // more.
            var charWin = new Rect(rx0, o.y, rw, 100);
            L2.UI.Common.L2Gui.Box(charWin, 20);
            L2.UI.Common.L2Gui.Center(new Rect(rx0, charWin.y + 14, rw, 16),
                $"选择角色（{chars.Count}/{_s.Lobby.MaxCharacters}）", L2.UI.Common.L2Gui.TextGold);
            if (sel != null)
            {
                L2.UI.Common.L2Gui.Center(new Rect(rx0, charWin.y + 35, rw, 16), $"{sel.Name}　Lv{sel.Level}", L2.UI.Common.L2Gui.TextWhite);
                L2.UI.Common.L2Gui.Center(new Rect(rx0, charWin.y + 53, rw, 16),
                    L2.Actor.Presence.RaceModels.RaceName(sel.Race) + (sel.Sex == 1 ? "女" : "男") + "　" + L2.Data.L2text.Names.Class(sel.ClassId),
                    L2.UI.Common.L2Gui.TextGray);
                // A character with a pending delete countdown shows the deleting notice instead of
                // its position in the list.
                L2.UI.Common.L2Gui.Center(new Rect(rx0, charWin.y + 71, rw, 16),
                    sel.DeleteSeconds > 0 ? "（删除中）" : $"{_sel + 1} / {chars.Count}", L2.UI.Common.L2Gui.TextGray);
            }
            float cx = rx0 + 10, cw = rw - 20, h = 24;
            // The bottom of the action window lines up with the panel's bottom edge at o.y + 373.
            var qwin = new Rect(rx0, o.y + 373 - 128, rw, 128);
            if (sel != null)
            {
                var goWin = new Rect(o.x + EquipPanel.W / 2f - 80, o.y + 373 + 16, 160, 44);
                // The start window is drawn with Lift off, and Lift is set back to true once it is
                // done.
                L2.UI.Common.L2Gui.Lift = false;
                L2.UI.Common.L2Gui.Box(goWin, 20);
                if (L2.UI.Common.L2Gui.Button(new Rect(goWin.x + 12, goWin.y + 10, goWin.width - 24, 24), "开始游戏"))
                {
                    // The preview camera is switched off as soon as the select request is sent.
                    _status = "选角中 …"; if (_pvCam != null) _pvCam.enabled = false;
                    LobbyRequests.SelectCharacter(_s, sel.Slot);
                }
                L2.UI.Common.L2Gui.Lift = true;
            }
            L2.UI.Common.L2Gui.Box(qwin, 20);
            if (L2.UI.Common.L2Gui.Button(new Rect(cx, qwin.y + 18, cw, h), "创造角色"))
            {
                // Clearing _previewKey makes the preview rebuild on return. Requesting templates
                // gives AllowedRaces its data.
                _step = Step.Create; _status = ""; _previewKey = null;
                if (_pvCam != null) _pvCam.enabled = false;
                CreateRequests.Templates(_s);
            }
            if (sel != null)
            {
                // Delete takes two clicks: the first turns the button into a confirmation, and the
                // second sends the request. Switching characters resets this back to the first
                // state.
                if (!_confirmDelete) { if (L2.UI.Common.L2Gui.Button(new Rect(cx, qwin.y + 46, cw, h), "删除角色")) _confirmDelete = true; }
                else if (L2.UI.Common.L2Gui.Button(new Rect(cx, qwin.y + 46, cw, h), "确定删除？"))
                { _confirmDelete = false; CreateRequests.Delete(_s, sel.Slot); }
            }
            // The preview camera is switched off and TearDown is called.
            if (L2.UI.Common.L2Gui.Button(new Rect(cx, qwin.y + 92, cw, h), "重新登录")) { if (_pvCam != null) _pvCam.enabled = false; TearDown(); }   // 回账户重输
            if (_status != "") GUI.Label(new Rect(30 * _uiScale, Screen.height - 100 * _uiScale, Screen.width * 0.6f, 80 * _uiScale), _status, _mid);
            // This restores the real event type before _extra draws.
            if (ev.type == EventType.Ignore) ev.type = had;
            _extra.Draw(_s);                // 服务器在选角时问的：二次密码、改名
        }

        // 服务器拖回的种族（去重、排序）；没有模板时列全部种族
        List<int> AllowedRaces()
        {
            // Races outside RaceNames are dropped and duplicates are skipped. If nothing is left,
            // every race index is listed, so the result is never empty. Templates with races 2, 0,
            // 2 give [0, 2].
            var list = new List<int>();
            var templates = _s?.LobbyExtra.Templates;
            if (templates != null)
            {
                foreach (var t in templates)
                    if (t.Race >= 0 && t.Race < RaceNames.Length && !list.Contains(t.Race)) list.Add(t.Race);
            }
            if (list.Count == 0)
                for (int i = 0; i < RaceNames.Length; i++) list.Add(i);
            list.Sort();
            return list;
        }
        static int ClassFor(int race, int type, int sex) => CreateLobby.ClassFor(race, type, sex);

        // ---- 创造角色 ----
        void CreateGui()
        {
            // Leaving select closes its lobby and resets _lobbyTried so CharsGui reopens it next
            // time. Destroying the stage also drops the preview reference.
            if (_lobby != null) { _lobby.Close(); _lobby = null; _lobbyTried = false; }
            if (_stage != null) { Destroy(_stage); _stage = null; _preview = null; _previewKey = null; }   // 选角的上屏台离开就清
            // The create scene opens only once per visit. The picked flag and the open dropdown
            // are reset at the same time.
            if (!_createTried) { _createTried = true; _create = CreateLobby.Open(TestSettings.ClientData, "Lobby02-建角.json"); _cPicked = false; _cDrop = null; }
            // 只列服务器拖回的种族
            var races = AllowedRaces();
            // AllowedRaces never returns an empty list, so races[0] always exists.
            if (!races.Contains(_cRace)) _cRace = races[0];
            // Races 4 and above offer only the fighter type, so the type is forced to 0.
            if (_cRace >= 4) _cType = 0;
            _create?.SetRace(_cRace);
            if (_create == null && _cam != null) _cam.transform.position = new Vector3(0, -50000f, 0);
            // 画面整体等比放大
            var s = Mathf.Max(1f, Mathf.Min(Screen.height / 430f, Screen.width / 760f));
            L2.UI.Common.L2Gui.BeginFrame(s);
            // W and H are the screen size in layout units, after the scale.
            float W = Screen.width / s, H = Screen.height / s;
            Event e = Event.current;

            // Window rects are collected here so a click on a panel is not treated as a click on a
            // scene model.
            var placed = new List<Rect>();                                 // 点击落哪扇窗
            float px = 14, py = 14, pw = 236;                              // 左栏面板
            float x0 = px + 12, iw = pw - 24, lw = 44;
            float y = py + 14;
            // This local function captures y and advances it by 26 per row. The header button
            // toggles _cDrop between this key and null. An open list adds 22 per option plus 4. It
            // returns the clicked index, or cur if nothing was clicked.
            int Drop(string x, string label, string[] opts, int cur)       // 下拉行：返回点选后的值
            {
                L2.UI.Common.L2Gui.Label(new Rect(x0, y + 3, lw, 16), label);
                if (L2.UI.Common.L2Gui.Button(new Rect(x0 + lw, y, iw - lw, 22), ((cur >= 0 && cur < opts.Length) ? opts[cur] : "－") + "  ▼")) _cDrop = _cDrop == x ? null : x;
                y += 26;
                if (_cDrop == x)
                {
                    for (int j = 0; j < opts.Length; j++)
                    {
                        Color old = GUI.color;
                        if (j == cur) GUI.color = new Color(1f, 0.82f, 0.35f);
                        if (L2.UI.Common.L2Gui.Button(new Rect(x0 + lw + 8, y, iw - lw - 8, 20), opts[j])) { cur = j; _cDrop = null; }
                        GUI.color = old;
                        y += 22;
                    }
                    y += 4;
                }
                return cur;
            }
            // 预估总高：下拉展开时按选项数加高
            int nOpt = _cDrop == "race" ? races.Count : _cDrop == "type" ? (_cRace >= 4 ? 1 : 2) : _cDrop == "sex" ? 2 : _cDrop == "hair" ? (_cSex == 1 ? 7 : 5) : _cDrop == "color" ? (_cRace == 5 ? 3 : 4) : _cDrop == "face" ? 3 : 0;
            float panelH = 216 + (nOpt > 0 ? nOpt * 22 + 4 : 0) + 8 + 70 + 12;
            var dropWin = new Rect(px, py, pw, panelH);
            L2.UI.Common.L2Gui.Box(dropWin, 20);
            placed.Add(dropWin);
            L2.UI.Common.L2Gui.Center(new Rect(px, y, pw, 16), "创造角色", L2.UI.Common.L2Gui.TextGold);
            y += 20;
            L2.UI.Common.L2Gui.Label(new Rect(x0, y + 3, lw, 16), "名字");
            if (_nameStyle == null || _nameStyle.fontSize != Mathf.RoundToInt(12 * s))
                _nameStyle = new GUIStyle(GUI.skin.textField) { fontSize = Mathf.RoundToInt(12 * s), alignment = TextAnchor.MiddleLeft };
            // The name field is limited to 16 characters.
            _cName = GUI.TextField(L2.UI.Common.L2Gui.Scr(new Rect(x0 + lw, y, iw - lw, 22)), _cName ?? "", 16, _nameStyle);
            y += 26;
            int oldRace = _cRace;
            string[] raceOpts = new string[races.Count];
            for (int i = 0; i < raceOpts.Length; i++) raceOpts[i] = RaceNames[races[i]];
            // Drop works on an index into races, and that index is mapped back to a race id. Max
            // guards against a -1 index.
            _cRace = races[Mathf.Max(0, Drop("race", "种族", raceOpts, races.IndexOf(_cRace)))];
            // Changing race clears the picked state, so the type and sex must be chosen again.
            if (_cRace != oldRace) { _cPicked = false; if (_cRace >= 4) _cType = 0; }
            var typeOpts = _cRace >= 4 ? new[] { "战士" } : new[] { "战士", "法师" };
            // While nothing is picked, -1 makes the dropdown show "－". Choosing a type, a sex or a
            // scene model sets the picked flag.
            int curType = _cPicked ? Mathf.Min(_cType, typeOpts.Length - 1) : -1;
            int newType = Drop("type", "职业", typeOpts, curType);
            if (newType >= 0 && newType != curType) { _cType = newType; _cPicked = true; }
            int curSex = _cPicked ? _cSex : -1;
            int newSex = Drop("sex", "性别", new[] { "男", "女" }, curSex);
            if (newSex >= 0 && newSex != curSex) { _cSex = newSex; _cPicked = true; }
            int hairN = _cSex == 1 ? 7 : 5;
            // Female characters have 7 hair styles and male characters have 5. The Min clamps an
            // index left over from the other sex: hair 6 becomes 4 after switching to male.
            _cHair = Drop("hair", "发型", Letters(hairN), Mathf.Min(_cHair, hairN - 1));
            int colorN = _cRace == 5 ? 3 : 4;
            // Race 5 offers 3 hair colours, and every other race offers 4.
            _cColor = Drop("color", "发色", Letters(colorN), Mathf.Min(_cColor, colorN - 1));
            _cFace = Drop("face", "脸型", Letters(3), _cFace);
            y += 8;
            // 职业介绍：未选时提示
            var descR = new Rect(x0, y, iw, 70);
            L2.UI.Common.L2Gui.Inset(descR);
            // Below race 4 the index is race × 2 + type, so race 2 as a mage gives 5. Race 4 gives
            // 8, race 5 uses 10, and the result is clamped to the array.
            string desc = !_cPicked ? "请选择职业与性别。"
                : _cRace == 5 ? ClassDesc[10]
                : ClassDesc[Mathf.Clamp(_cRace * 2 + (_cRace >= 4 ? 0 : _cType), 0, ClassDesc.Length - 1)];
            if (_descStyle == null || _descStyle.fontSize != Mathf.RoundToInt(11 * s))
                _descStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11 * s), wordWrap = true, alignment = TextAnchor.UpperLeft,
                    normal = { textColor = new Color(0.86f, 0.83f, 0.74f) } };
            GUI.Label(L2.UI.Common.L2Gui.Scr(new Rect(descR.x + 6, descR.y + 5, descR.width - 12, descR.height - 10)), desc, _descStyle);
            if (_create != null)
            {
                // The scene model follows the current type and sex. Unpicking clears the scene
                // selection and resets the zoom.
                if (_cPicked) _create.Select(_cType, _cSex);      // 模型跟随当前职业与性别
                else if (_create.Selected >= 0) { _create.Selected = -1; _create.Zoom = 0; }
                if (_cPicked) _create.SetLook(_cHair, _cColor, _cFace);
                // Tick runs only on Repaint, so the scene advances once per frame.
                if (e.type == EventType.Repaint) _create.Tick(_cam);
            }
            // 旋转/缩放按钮盒
            float cb = 34, gap = 8;                                                  // 一排四个，居底
            // Four 34-wide buttons with three gaps of 8 make a bar 160 wide. It is centred
            // horizontally and sits 16 above the bottom.
            float hw = cb * 4 + gap * 3;
            float hx2 = W / 2 - hw / 2, hy = H - cb - 16;
            var camBar = new Rect(hx2 - 8, hy - 8, hw + 16, cb + 16);
            L2.UI.Common.L2Gui.Lift = false;
            L2.UI.Common.L2Gui.Box(camBar, 12);
            L2.UI.Common.L2Gui.Lift = true;
            placed.Add(camBar);
            var upR = new Rect(hx2, hy, cb, cb); var dnR = new Rect(hx2 + (cb + gap), hy, cb, cb);
            var inR = new Rect(hx2 + 2 * (cb + gap), hy, cb, cb); var outR = new Rect(hx2 + 3 * (cb + gap), hy, cb, cb);
            // Held state is read from raw Input rather than the button's return value, so rotation
            // keeps going while the mouse is held and stops when it is released.
            bool heldLeft = HeldIn(upR), heldRight = HeldIn(outR);
            L2.UI.Common.L2Gui.Button(upR, "");
            GUI.DrawTexture(L2.UI.Common.L2Gui.Scr(new Rect(upR.x + 9, upR.y + 9, cb - 18, cb - 18)), Tri(true), ScaleMode.StretchToFill, true);
            if (L2.UI.Common.L2Gui.Button(dnR, "＋")) _create?.ZoomIn();
            if (L2.UI.Common.L2Gui.Button(inR, "－")) _create?.ZoomOut();
            L2.UI.Common.L2Gui.Button(outR, "");
            GUI.DrawTexture(L2.UI.Common.L2Gui.Scr(new Rect(outR.x + 9, outR.y + 9, cb - 18, cb - 18)), Tri(false), ScaleMode.StretchToFill, true);
            if (e.type == EventType.Repaint)   // 持续旋转，×每帧秒数
            {
                // Turning runs at 120 degrees per second, counted only on Repaint.
                if (heldLeft) _create?.Turn(-120f * Time.deltaTime);
                if (heldRight) _create?.Turn(120f * Time.deltaTime);
            }

            // 右下：创造角色 / 上一页
            float cw = 150, ch2 = 26;
            float bx = W - cw - 26, byy = H - (ch2 * 2 + 6) - 26;
            var startWin = new Rect(bx - 12, byy - 12, cw + 24, ch2 * 2 + 6 + 24);
            L2.UI.Common.L2Gui.Lift = false;
            L2.UI.Common.L2Gui.Box(startWin, 20);
            placed.Add(startWin);
            if (L2.UI.Common.L2Gui.Button(new Rect(bx, byy, cw, ch2), "创造角色"))
            {
                // Checks run in order: a picked type and sex first, then a non-blank name. Only
                // after both pass is the trimmed name sent.
                if (!_cPicked) { _status = "请先选择职业与性别"; }
                else if (string.IsNullOrWhiteSpace(_cName)) { _status = "请输入名字"; }
                else { _status = "建立中 …"; CreateRequests.Create(_s, _cName.Trim(), _cRace, _cSex == 1, ClassFor(_cRace, _cType, _cSex), _cHair, _cColor, _cFace); }
            }
            // Going back sets the step to Chars. The check at the end of this call then closes the
            // create lobby.
            if (L2.UI.Common.L2Gui.Button(new Rect(bx, byy + ch2 + 6, cw, ch2), "上一页")) { _step = Step.Chars; _status = ""; _previewKey = null; }
            L2.UI.Common.L2Gui.Lift = true;
            if (_status != "") L2.UI.Common.L2Gui.Center(new Rect(startWin.x, startWin.y - 22, startWin.width, 16), _status, L2.UI.Common.L2Gui.TextGold);
            if (_create != null && !_create.Ready) L2.UI.Common.L2Gui.Center(new Rect(W / 2 - 100, 14, 200, 16), "载入中 " + _create.Progress, L2.UI.Common.L2Gui.TextGold);
            // 点场景里的职业/性别模型
            if (_create != null && e.type == EventType.MouseDown)
            {
                bool onWin = false;                                            // 落在面板上的不算
                // Panel rects are in layout units, so they are converted with Scr before being
                // compared with the mouse position.
                foreach (var pr in placed) if (L2.UI.Common.L2Gui.Scr(pr).Contains(e.mousePosition)) { onWin = true; }
                if (!onWin)
                {
                    // HitShow returns the index of the clicked scene model, or a negative value
                    // for a miss. A hit copies that model's type and sex, marks the choice as
                    // picked, closes any dropdown and consumes the click.
                    int sel = _create.HitShow(_cam, e.mousePosition);
                    if (sel >= 0)
                    {
                        _cType = _create.ShowType(sel); _cSex = _create.ShowSex(sel); _cPicked = true; _cDrop = null;
                        e.Use();
                    }
                }
            }
            if (_step != Step.Create) CloseCreateLobby();
        }

        void CloseCreateLobby()
        {
            // Clearing _createTried lets CreateGui open a fresh create lobby on the next visit.
            _create?.Close(); _create = null; _createTried = false;
        }

        /// <summary>
        /// Input.mousePosition has its origin at the bottom-left, so y is flipped to match GUI
        /// space.
        /// </summary>
        static bool HeldIn(Rect r)                          // 按住（弹起即停）
            => Input.GetMouseButton(0) && L2.UI.Common.L2Gui.Scr(r).Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));

        /// <summary>
        /// Letters(3) gives A, B, C.
        /// </summary>
        static string[] Letters(int n) { var a = new string[n]; for (int i = 0; i < n; i++) a[i] = ((char)('A' + i)).ToString(); return a; }

        // 选项行：标题 + 选项按钮（超宽自动换行）；返回点选后的值
        int Row(string label, string[] opts, int cur, ref float y, float x, float bw, float bh, int perRow)
        {
            // The label takes 40 scaled units of height, and y is moved below it.
            GUI.Label(new Rect(x, y, bw, 40 * _uiScale), label, _small);
            y += 40 * _uiScale;
            // With bw 300, 3 per row and _uiScale 1, each button is (300 - 16) / 3 ≈ 94.7 wide.
            float w = (bw - (perRow - 1) * 8 * _uiScale) / perRow;
            for (int j = 0; j < opts.Length; j++)
            {
                // Buttons fill left to right: with 3 per row, option 4 sits in row 1, column 1.
                int r = j / perRow, c = j % perRow;
                Color old = GUI.color;
                if (j == cur) GUI.color = new Color(1f, 0.85f, 0.4f);
                if (GUI.Button(new Rect(x + c * (w + 8 * _uiScale), y + r * (bh + 8 * _uiScale), w, bh), opts[j], _btn)) cur = j;
                GUI.color = old;
            }
            // The row count rounds up, so 5 options at 3 per row take 2 rows. y is then moved past
            // them plus one more 8-unit gap.
            int rows = (opts.Length + perRow - 1) / perRow;
            y += rows * (bh + 8 * _uiScale) + 8 * _uiScale;
            return cur;
        }
    }
}
