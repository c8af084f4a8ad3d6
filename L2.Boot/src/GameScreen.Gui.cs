/*
 * Holds the immediate-mode GUI half of the game screen. OnGUI rebuilds font sizes from the screen
 * size on every pass, clears the mouse-blocking rectangle list, then routes to one drawing routine
 * per login step, from download through server and character pages into the world. Box, Win and
 * the login and server pages add each panel they draw to _uiRects, which OverUi later reads
 * together with the HUD and dialog areas to decide whether a point is over interface. It also
 * renders the equipment-panel portrait through an off-screen camera, builds cached triangle
 * textures and preloads models for the character list over several frames.
 */
using L2.Actor;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.Net.Login;
using L2.State;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using L2.State.Lobby;
using L2.UI.Hud;
using L2.UI.NpcDialog;
using L2.UI.Windows;
using L2.UI.Common;
using L2.World;
using L2.World.Render;
using UnityEngine;
using UnityEngine.Networking;

namespace L2.Boot
{
    // 游戏画面：下载 → 登录 → 服务器列表 → 角色列表 → 建角色 → 进世界。
    public sealed partial class GameScreen : MonoBehaviour
    {
        /// <summary>
        /// Dispatches a system-window entry by key; most entries close the system window first and
        /// bring the opened window to the front.
        /// </summary>
        void SystemPick(string key)
        {
            switch (key)
            {
                case "Option":
                    DisplayTiers.Cycle();
                    break;
                // The debug flag is mirrored into the dialog's ShowMissing so both stay in step.
                case "Debug": _showDebug = !_showDebug; if (_dlg != null) _dlg.ShowMissing = _showDebug; break;
                case "ReStart": _sysWnd.Open = false; TearDown(); break;
                case "Exit": Application.Quit(); break;

                case "Friend": _sysWnd.Open = false; _friendWnd.Open = true; Front("好友"); break;
                case "Macro": _sysWnd.Open = false; _macroWnd.Open = true; Front("按键宏"); break;
                case "Post":
                    // Clearing the open mail before Show(0) makes the mailbox start on its list
                    // rather than on a previously read letter.
                    _sysWnd.Open = false; _s.Mail.Open = null;
                    _mailWnd.Show(0); Front("邮件箱");
                    L2.State.Mail.MailRequests.Inbox(_s);   // 开窗即取列表
                    break;
                case "Board":
                    _sysWnd.Open = false;
                    L2.State.Board.BoardRequests.Open(_s);   // 开窗就请求
                    break;
                case "Petition": _sysWnd.Open = false; _ptnWnd.Open = true; Front("诉求"); break;
                case "More": _sysWnd.Open = false; _extra.Open("更多功能"); break;
                case "Homepage": Application.OpenURL("http://203.0.113.24/"); break;
                default: AddChat("（这一项还没做，下一批）"); break;
            }
        }

        /// <summary>
        /// True when m falls in a panel recorded during the last GUI pass, a HUD rect, or the
        /// visible dialog area; an empty list with no HUD or dialog returns false.
        /// </summary>
        bool OverUi(Vector2 m)
        {
            foreach (var r in _uiRects) if (r.Contains(m)) return true;
            if (_hud != null) foreach (var r in _hud.Rects) if (r.Contains(m)) return true;
            if (_dlg != null && _dlg.Visible && _dlg.Area.Contains(m)) return true;
            return false;
        }

        void OnGUI()
        {
            // The scale follows the shorter screen side against 1080. For example, 1920x1080 with
            // Mobile at 1 gives _uiScale = 1, so the big font is 48.
            _uiScale = Mathf.Min(Screen.width, Screen.height) / 1080f * L2Gui.Mobile;
            if (_big == null)
            {
                _big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                _mid = new GUIStyle(GUI.skin.label) { wordWrap = true };
                _small = new GUIStyle(GUI.skin.label) { wordWrap = true };
                _btn = new GUIStyle(GUI.skin.button);
            }
            _big.fontSize = Mathf.RoundToInt(48 * _uiScale);
            _mid.fontSize = Mathf.RoundToInt(32 * _uiScale);
            _small.fontSize = Mathf.RoundToInt(24 * _uiScale);
            _btn.fontSize = Mathf.RoundToInt(32 * _uiScale);
            GUI.skin.textField.fontSize = Mathf.RoundToInt(34 * _uiScale);
            // Cleared on every OnGUI call, so _uiRects only ever describes what the current pass
            // drew.
            _uiRects.Clear();
            L2Gui.Lift = _step == Step.Chars || _step == Step.Create;
            // An offline popup replaces every step's page, including the world.
            if (_offline != null) { OfflinePopup(); return; }
            switch (_step)
            {
                case Step.Download: DownloadGui(); break;
                case Step.Login: LoginGui(); break;
                case Step.Connecting:     // 登录链路上的联网没完
                case Step.Entering:       // 进世界的链路
                    if (_loggingIn) LoginGui(); else ScreenBackground("登录背景"); break;
                case Step.Servers: ServersGui(); break;
                case Step.Chars: CharsGui(); break;
                case Step.Create: CreateGui(); break;
                case Step.World:
                    GUI.depth = CoverOn ? -1000 : 0;
                    // While the cover is up, every event except Layout and Repaint is consumed, so
                    // the world still draws underneath but receives no clicks or keys.
                    if (CoverOn && Event.current is { type: not (EventType.Repaint or EventType.Layout) })
                    {
                        Event.current.Use();
                        break;
                    }
                    WorldGui();
                    if (CoverOn) CoverGui();
                    break;
            }
        }

        /// <summary>
        /// Draws a black rectangle with alpha a, restores the previous GUI.color so later widgets
        /// keep their tint, and records the area as mouse-blocking.
        /// </summary>
        Rect Box(float x, float y, float w, float h, float a = 0.75f)
        {
            var r = new Rect(x, y, w, h);
            var c = GUI.color; GUI.color = new Color(0, 0, 0, a);
            GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = c;
            _uiRects.Add(r);
            return r;
        }

        // 窗口：带标题、能拖，背景块自动记进挡鼠标的表。
        Rect Win(string id, float x, float y, float w, float h, float a = 0.8f)
        {
            // The title-bar height scales with the UI; Place may return a position moved by
            // dragging, so callers must draw inside the returned rect.
            float bar = 70 * _uiScale;
            var r = WindowDrag.Place(id, new Rect(x, y, w, h), bar);
            WindowDrag.Draw(r, bar, a);
            _uiRects.Add(r);
            return r;
        }

        void Center(string text)
        {
            // The box spans 60% of the screen width, centred horizontally, with its top at 40% of
            // the height.
            var w = Screen.width * 0.6f;
            var rc = Box((Screen.width - w) / 2, Screen.height * 0.4f, w, 140 * _uiScale);
            GUI.Label(rc, text, _big);
        }

        static string NoIp(string m) =>
            Regex.Replace(m ?? "", @"\[?\d{1,3}(\.\d{1,3}){3}\]?(:\d+)?", "服务器");

        // 按名字从客户端数据目录读背景图（.jpg/.png）：能读就用，读不到就什么也不画。
        void ScreenBackground(string name)
        {
            // Misses are cached as null too, so a missing image is looked up on disk only once per
            // name.
            if (!_bgs.TryGetValue(name, out var t))
            {
                t = null;
                foreach (var ext in new[] { ".jpg", ".png" })
                {
                    var path = System.IO.Path.Combine(TestSettings.ClientData, name + ext);
                    if (!System.IO.File.Exists(path)) continue;
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the file's
                    // dimensions, and a failed load destroys it and tries the next extension.
                    t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    if (t.LoadImage(System.IO.File.ReadAllBytes(path))) break;
                    Destroy(t); 
                    t = null;
                }
                _bgs[name] = t;
            }
            // Drawing only on Repaint avoids painting the image during Layout and input passes.
            if (t != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), t, ScaleMode.ScaleAndCrop);
        }

        // 位置按画布算。
        void LoginGui()
        {
            ScreenBackground("登录背景");
            L2Gui.UpdateScale();
            L2Gui.BeginFrame(L2Gui.S * 1.4f);
            // sw and sh are the screen measured in canvas units, so the 260x176 panel stays the
            // same relative size at any resolution.
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            const float LW = 260f; const float LH = 176f;
            var rc = new Rect((sw - LW) / 2, (sh - LH) / 2 + 28, LW, LH); _uiRects.Add(L2Gui.Scr(rc));
            _loginTitle ??= new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold};
            _loginTitle.fontSize = Mathf.RoundToInt(34 * L2Gui.S);
            var t = L2Gui.Scr(new Rect(0, rc.y - 62, sw, 50));
            _loginTitle.normal.textColor = new Color(0,0,0,0.85f);
            // The title is drawn twice, first in dark translucent text offset by 3 units as a
            // shadow, then in gold on top.
            GUI.Label(new Rect(t.x+3, t.y+3, t.width, t.height), "龙鳞炫章", _loginTitle);
            _loginTitle.normal.textColor = new Color(0.98f,0.84f,0.5f);
            GUI.Label(t, "龙鳞炫章", _loginTitle);
            L2Gui.Fill(new Rect(rc.x + 3, rc.y + 15, rc.width - 6, rc.height - 18), new Color(.07f, .07f, .08f));
            var win = L2Gui.Window(rc, "龙鳞炫章", out _);
            float x = win.x + 14, w = win.width - 28, y = win.y + 8;
            L2Gui.Label(new Rect(x, y, w, 14), "帐号"); y += 16;
            _account = TextBox.Draw(new Rect(x, y, w, 20), "登录.帐号", _account ?? "", 16, false, false); y += 26;
            L2Gui.Label(new Rect(x, y, w, 14), "密码"); y += 16;
            _password = TextBox.Draw(new Rect(x, y, w, 20), "登录.密码", _password ?? "", 16, false, true); y += 30;
            if (L2Gui.Button(new Rect(win.x + (win.width - 110) / 2, y, 110, 24), _loggingIn ? "连线中 …" : "登录"))
                if (!_loggingIn) { TextBox.Release("登录."); Connect(); }
            if (_status != "") L2Gui.Center(new Rect(rc.x - 60, rc.yMax + 6, LW + 120, 16), _status);
        }

        // 服务器列表直接列出来：一行一台，点哪台就往哪台走。
        void ServersGui()
        {
            ScreenBackground("登录背景");
            L2Gui.UpdateScale();
            L2Gui.BeginFrame(L2Gui.S * 1.4f);
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;

            // The list is copied before sorting so _servers keeps its own order.
            var svs = new List<ServerEntry>(_servers ?? new List<ServerEntry>());
            svs.Sort((a, b) => a.Id.CompareTo(b.Id));
            // 一台服一行，没有服务器的时候也要留一行把「服务器维修」放进去。
            const float row = 30, gap = 8; const float H = 260;
            // Height is header, at least one row, and the back button: with three servers 52 + 3 *
            // 38 + 38 = 204.
            float lh = 52 + Mathf.Max(1, svs.Count) * (row + gap) + 38;
            var rc = new Rect((sw - H) / 2, (sh - lh) / 2 + 28, H, lh); _uiRects.Add(L2Gui.Scr(rc));
            L2Gui.Fill(new Rect(rc.x + 3, rc.y + 15, rc.width - 6, rc.height - 18), new Color(.07f, .07f, .08f));
            var win = L2Gui.Window(rc, "选择服务器", out _);
            float y = win.y + 10, x = win.x + 14, w = win.width - 28;
            // Ids inside _cnNum use its text; any other id, including negatives, falls back to
            // decimal digits.
            static string CN(int i) => i >= 0 && i < _cnNum.Length ? _cnNum[i] : i.ToString();
            if (svs.Count == 0)
            {
                L2Gui.Center(new Rect(win.x, y + 6, win.width, 16), "服务器维修中，请稍后再来", L2Gui.TextGold);
                y += row + gap;          // 留一格：维修提示跟「返回」不靠在一起
            }
            foreach (var s in svs)
            {
                var name = "第" + CN(s.Id) + "服务器";
                var rate = s.MaxPlayers > 0 ? (float)s.CurrentPlayers / s.MaxPlayers : 0f;
                // Offline wins over load; otherwise 570 of 600 gives 0.95 and "满", 400 of 600
                // gives about 0.67 and "繁忙". A zero MaxPlayers counts as load 0.
                var tag = !s.Online ? "关闭" : rate >= 0.95f ? "满" : rate >= 0.6f ? "繁忙" : "畅通";
                bool last = _login != null && _login.LastServer == s.Id;
                var c = GUI.color;
                if (!s.Online) GUI.color = new Color(.6f, .6f, .6f);
                if (L2Gui.Button(new Rect(x, y, w, row), name + "　" + tag + (last ? "　（上次）" : "")))
                {
                    // Offline servers, or a missing login connection, only set the status line.
                    if (s.Online && _login != null) PickServer(s.Id);
                    else _status = name + "关闭中，请稍后再来";
                }
                GUI.color = c;
                y += row + gap;
            }
            if (L2Gui.Button(new Rect(win.x + (win.width - 110) / 2, y + 2, 110, 24), "返回"))
            { _step = Step.Login; _status = ""; try { _login?.Dispose(); } catch { } _login = null; }
            if (_status != "") L2Gui.Center(new Rect(rc.x - 60, rc.yMax + 6, H + 120, 16), _status);
        }

        // 模型弹窗的人像：按人渲染到一张纹理里，弹窗里直接画它。
        UnityEngine.Texture PanelModel(float scale)
        {
            // Without a preview model there is nothing to render and the panel gets null.
            if (_preview == null) return null;
            // Texture size follows the panel's model area times scale, never below 64 pixels on
            // either side.
            int w = Mathf.Max(64, Mathf.RoundToInt(EquipPanel.ModelArea.width * scale));
            int h = Mathf.Max(64, Mathf.RoundToInt(EquipPanel.ModelArea.height * scale));
            if (_pvCam == null)
            {
                _pvCam = new GameObject("预览镜头（装备栏）").AddComponent<Camera>();
                _pvCam.orthographic = true;
                _pvCam.clearFlags = CameraClearFlags.SolidColor;
                _pvCam.backgroundColor = new Color(0, 0, 0, 0);
                _pvCam.nearClipPlane = 1f; _pvCam.farClipPlane = 2000f; _pvCam.depth = -5;
                _pvCam.gameObject.AddComponent<L2.Actor.Effects.AuraBloom>();
            }
            if (_pvRT == null || _pvRT.width != w || _pvRT.height != h)
            {
                // The old texture is detached from the camera before it is released and destroyed,
                // so the camera never targets a freed texture.
                if (_pvRT != null) { _pvCam.targetTexture = null; _pvRT.Release(); Destroy(_pvRT); }
                _pvRT = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
                _pvCam.targetTexture = _pvRT;
            }
            _pvCam.enabled = true;      // 每帧打开
            // m is the world height that fits the model area, scaling the preview's height range
            // by the area-to-body ratio; the orthographic size is half of it.
            float m = (_pvHi - _pvLo) * EquipPanel.ModelArea.height / EquipPanel.BodyH;
            float frac = (267f - EquipPanel.ModelArea.y)
                       / EquipPanel.ModelArea.height;
            _pvCam.orthographicSize = m / 2;
            _pvCam.aspect = (float)w / h;
            _pvCam.transform.SetPositionAndRotation(
                new Vector3(0, _pvLo + (frac - .5f) * m, 500), Quaternion.Euler(0, 180, 0));
            return _pvRT;
        }

        static Texture2D Tri(bool left)
        {
            // Each side's texture is built once and then reused from its static field.
            var cached = left ? _triL : _triR;
            if (cached != null) return cached;
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            var px = new Color32[128 * 128];
            var a = new Vector2(left ? 22 : 106, 64);
            var b = new Vector2(left ? 94 : 34, 106);
            var c = new Vector2(left ? 94 : 34, 22);
            // sgn flips signs so that points inside the triangle get positive distances whatever
            // the vertex winding.
            float sgn = Mathf.Sign((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x));
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                var p = new Vector2(x + .5f, y + .5f);
                float d = Mathf.Min(sgn * Edge(p, a, b), Mathf.Min(sgn * Edge(p, b, c), sgn * Edge(p, c, a)));
                // Alpha is 0.5 exactly on an edge, 1 at 0.75 pixels inside and 0 at 0.75 outside,
                // giving a soft border.
                float an = Mathf.Clamp01(d / 1.5f + .5f);                       // 盖边：边上半透明
                // The gold glow starts 5 pixels inside the edge and is full from 7 pixels in; it
                // is also weighted by row height.
                float glow = Mathf.Clamp01((d - 5f) / 2f);
                var dep = Color.Lerp(new Color(.45f, .33f, .15f), new Color(0.98f, 0.84f, 0.50f), glow * (.6f + .4f * y / 128));
                px[y * 128 + x] = new Color(dep.r, dep.g, dep.b, an);
            }
            // Apply with mipmap update and makeNoLongerReadable frees the CPU pixel copy after
            // upload.
            t.SetPixels32(px); t.Apply(true, true);
            if (left) _triL = t; else _triR = t;
            return t;
        }

        // 点 p 离直线 a-b 的有向距离（单位：贴图像素）
        static float Edge(Vector2 p, Vector2 a, Vector2 b)
        {
            var d = b - a;
            // The normal is normalized, so the result is a true distance in texture pixels.
            var n = new Vector2(-d.y, d.x).normalized;
            return Vector2.Dot(p - a, n);
        }

        // 把列表里每个角色的模型先载进来。
        System.Collections.IEnumerator PreloadChars()
        {
            yield return null;                               // 让列表先画出来
            // Iterates over a copy so the lobby list can change while this coroutine is suspended.
            foreach (var c in new System.Collections.Generic.List<CharSlot>(_s.Lobby.Characters))
            {
                // Each load is followed by a yield so the work is spread over frames instead of
                // stalling one.
                RaceModels.Get(RaceModels.Key(c.Race, c.Sex, c.BaseClass)); yield return null;
                // Assumes Paperdoll has at least nine entries; indexes 7 and 8 are preloaded as
                // weapons.
                int[] P = c.Paperdoll;
                WeaponModels.Preload(P[7]); WeaponModels.Preload(P[8]); yield return null;
                ArmorModels.Preload(RaceModels.Key(c.Race, c.Sex, c.BaseClass), ArmorOf(c)); yield return null;
            }
        }
    }
}
