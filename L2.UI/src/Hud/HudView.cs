/*
 * Draws the always-on HUD with Unity IMGUI every frame: a movable, stretchable status box, a
 * target box shown only while HasTarget is set, and a 2×6 quick-slot bar in the lower right.
 * Outside code pushes values into the public fields and receives input through OnSelfClick,
 * OnClearTarget and OnSlot. Update turns number keys into slot indices, while OnGUI redraws
 * everything from the fields and rebuilds Rects. StartCooldown stamps per-slot end times from
 * SlotCooldown, and OnGUI and Ready compare those times with Time.time.
 */
using System.Collections.Generic;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Hud
{
    /// <summary>屏幕常驻 HUD：左上状态框、目标框、右下两排共 12 格快捷栏。</summary>
    public sealed class HudView : MonoBehaviour
    {
        /// <summary>本帧 HUD 各部分占的屏幕区域（判断点击是否落在 HUD 上）</summary>
        public readonly List<Rect> Rects = new List<Rect>();

        public string MyName = "", MyClass = "";
        public int MyLevel = 1;
        public float Hp = 1f, HpMax = 1f, Mp = 1f, MpMax = 1f, Cp = 1f, CpMax = 1f, ExpPct;
        public float Vitality;        // 活力条（显示）
        public bool ShowCp = true;
        public bool ShowSlots = true;   // false 时只画状态框和目标框
        public Rect MeRect;              // 状态框的屏幕区域
        public System.Action OnSelfClick;
        public string TargetName = "";
        public float TargetHp = 1f, TargetHpMax = 1f;
        public bool TargetIsMonster;
        public bool HasTarget;

        public System.Action<int> OnSlot;
        /// <summary>聊天输入框有焦点时为真：这时数字键不触发快捷栏。</summary>
        public System.Func<bool> IsTyping;
        /// <summary>点目标框右上的 X 取消目标</summary>
        public System.Action OnClearTarget;
        // 快捷栏 12 格：数字键 1~6 对应第一排，Shift+1~6 对应第二排。冷却时长由外部维护。
        public readonly string[] SlotName = new string[12];
        public readonly float[] SlotCooldown = new float[12];   // ≤0 = 没有冷却
        /// <summary>
        /// Holds the end time for each slot in Time.time seconds. The values start at zero, so
        /// every slot begins ready.
        /// </summary>
        readonly float[] _cdEnd = new float[12];
        readonly float[] _flash = new float[12];

        /// <summary>槽位被使用：闪一下，有冷却就开始计时</summary>
        public void StartCooldown(int i)
        {
            // Out-of-range indices are ignored. A slot with no positive SlotCooldown only flashes,
            // and its end time stays unchanged.
            if (i < 0 || i >= 12) return;
            _flash[i] = Time.time + 0.15f;   // 闪 0.15 秒
            if (SlotCooldown[i] > 0f) _cdEnd[i] = Time.time + SlotCooldown[i];
        }

        public bool Ready(int i) => i >= 0 && i < 12 && Time.time >= _cdEnd[i];

        // ===== 绘制 =====
        static Texture2D _white;
        /// <summary>
        /// Creates one 1×1 white texture on first use and shares it across instances; Box tints it
        /// through GUI.color.
        /// </summary>
        static Texture2D White()
        {
            if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            return _white;
        }
        GUIStyle _txt, _small, _slotTxt;
        // 随屏幕走的缩放
        float _uiScale;

        void Box(Rect r, Color c)
        {
            // GUI.color is restored afterwards so that later IMGUI drawing is not tinted.
            var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, White()); GUI.color = old;
        }
        void Bar(Rect r, float v, float max, Color fill, string label)
        {
            Box(r, new Color(0, 0, 0, 0.55f));
            // The fill fraction is clamped to 0..1. A non-positive max draws an empty bar instead
            // of dividing by zero.
            float f = max > 0 ? Mathf.Clamp01(v / max) : 0;
            Box(new Rect(r.x + 1, r.y + 1, (r.width - 2) * f, r.height - 2), fill);
            GUI.Label(r, label, _small);
        }

        void OnGUI()
        {
            // 点在 HUD 上、又不在主界面窗口上时，把 HUD 提到前面
            var ie = Event.current;
            // Rects still holds last frame's areas at this point, because it is cleared further
            // down. A press inside the HUD but outside every main-UI rect raises the HUD, and this
            // check runs only while the HUD is not already on top.
            if (ie != null && ie.type == EventType.MouseDown && !L2Gui.HudOnTop)
            {
                bool hud = false;
                foreach (var r in Rects) if (r.Contains(ie.mousePosition)) hud = true;
                var front = false;
                foreach (var r in L2Gui.MainUiRects) if (r.Contains(ie.mousePosition)) front = true;
                if (hud && !front) L2Gui.HudOnTop = true;
            }
            // A lower GUI.depth draws in front, so -1 raises the HUD and 5 lets lower-depth
            // windows cover it.
            GUI.depth = L2Gui.HudOnTop ? -1 : 5;
            // 按屏幕短边缩放
            _uiScale = Mathf.Min(Screen.width, Screen.height) / 1080f * L2Gui.Mobile;
            // GUI.skin is only usable inside OnGUI, so the styles are built on the first call.
            // Font sizes are reset every frame to follow the scale.
            if (_txt == null)
            {
                _txt = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
                _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
                _slotTxt = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
            }
            _txt.fontSize = Mathf.RoundToInt(34 * _uiScale);
            _small.fontSize = Mathf.RoundToInt(26 * _uiScale);
            _slotTxt.fontSize = Mathf.RoundToInt(28 * _uiScale);
            _txt.normal.textColor = _small.normal.textColor = _slotTxt.normal.textColor = Color.white;
            Rects.Clear();
            float pad = 16 * _uiScale, gap = 12 * _uiScale;
            L2Gui.BeginFrame(L2Gui.BaseS * L2Gui.HudMobile);  // 状态框与目标框按界面基准定位

            // ===== 状态框 =====
            {
                var sx = L2Gui.TopSize("StatusWnd", new Vector2(179, 80));
                var box = L2Gui.Movable("状态框", new Rect(6, 6, sx.x, sx.y), 18);
                box = L2Gui.Stretch("状态框", box);
                L2Gui.SmallFrame(box, true);
                L2Gui.Strip(new Rect(box.x + 1, box.y + 1, 18 - 6, box.height - 2));
                // 子部件按 StatusWnd 布局换算到当前框内
                System.Func<string, Rect> child = n => L2Gui.L("StatusWnd", n, box);
                var lv = child("StatusWnd_LevelTextBox_back");
                L2Gui.Tex(lv, "PlayerStatusWnd.ps_levelback");
                L2Gui.Center(lv, MyLevel.ToString(), L2Gui.TextWhite);
                var nm = child("UserName"); nm.height = 14f;
                L2Gui.Label(nm, MyName, L2Gui.TextWhite);
                L2Gui.LabeledGauge(child("CPBar"), "Large_CP", "CP",
                    ShowCp ? Cp : 0f, ShowCp ? CpMax : 1f, ShowCp ? $"{Cp:0}/{CpMax:0}" : "");
                L2Gui.LabeledGauge(child("HPBar"), "Large_HP", "HP", Hp, HpMax, $"{Hp:0}/{HpMax:0}");
                L2Gui.LabeledGauge(child("MPBar"), "Large_MP", "MP", Mp, MpMax, $"{Mp:0}/{MpMax:0}");
                // 经验条下那一道是活力条
                L2Gui.Tex(child("LifeForceTex"), "LifeForce.Icon_df_LifeForce_StatusWnd_02");
                L2Gui.Gauge(child("EXPBar"), "Large_EXP", ExpPct, 1f, (ExpPct * 100f).ToString("0.00") + "%");
                var vr = child("VpDetailBar"); if (vr.height < 2f) vr.height = 3f;
                L2Gui.Gauge(vr, "LifeForce", Vitality, 1f);
                // The click area leaves out the 18-unit strip on the left (the width passed to
                // Movable) and 7 units at the right edge.
                if (L2Gui.Hit(L2Gui.Scr(new Rect(box.x + 18f, box.y, box.width - 18f - 7f, box.height)), false))
                    OnSelfClick?.Invoke();                       // 点状态框
                // 左右伸缩把手
                L2Gui.StretchArrow("状态框", box);
                Rects.Add(L2Gui.Scr(box));
                MeRect = L2Gui.Scr(box);
            }

            // ===== 目标框（TargetStatusWnd）=====
            if (HasTarget)
            {
                float sw = Screen.width / L2Gui.S;
                var ts = L2Gui.TopSize("TargetStatusWnd", new Vector2(179, 44));
                // The default x is half of the spare width, (Screen.width / L2Gui.S − box width) /
                // 2, which centres the box at the top.
                var tb = L2Gui.Movable("目标框", new Rect((sw - ts.x) / 2f, 0f, ts.x, ts.y), 18);
                tb = L2Gui.Stretch("目标框", tb);                  // 托动伸缩手柄横伸
                L2Gui.SmallFrame(tb, true);
                L2Gui.Strip(new Rect(tb.x + 1, tb.y + 1, 18 - 6, tb.height - 2));
                // 怪物名字用橘色，其他用浅蓝
                System.Func<string, Rect> child = n => L2Gui.L("TargetStatusWnd", n, tb);
                var mob = TargetIsMonster ? new Color(1f, 0.55f, 0.45f) : new Color(0.75f, 0.9f, 1f);
                // 名字让开关闭钮的位置，避免被压在底下读不见
                var cb = child("btnClose");
                var nm = child("UserName");
                // The inset is the gap from the close button's left edge to the box's right edge
                // plus 2, and never less than 14. It is applied on both sides so the name stays
                // centred: a gap of 16 gives an inset of 18, and the name then spans the box width
                // minus 36.
                float inset = Mathf.Max(14f, tb.xMax - cb.x + 2f);
                L2Gui.LabelCenter(new Rect(tb.x + inset, nm.y, tb.width - inset * 2f, 14f), TargetName, mob);
                L2Gui.Gauge(child("barHP"), "HP", TargetHp, TargetHpMax);
                L2Gui.Tex(cb, "FRAMECTRL.FrameCloseBtn");
                // HasTarget is cleared before the callback, so the target box disappears from the
                // next frame even when OnClearTarget is null.
                if (L2Gui.CloseHit(cb)) { HasTarget = false; OnClearTarget?.Invoke(); }   // X：取消目标
                // 左右伸缩把手
                L2Gui.StretchArrow("目标框", tb);
                Rects.Add(L2Gui.Scr(tb));
            }
            L2Gui.BeginFrame(0f);   // 快捷栏按屏幕像素摆

            if (!ShowSlots) return;   // 只留状态框和目标框
            // 右下快捷栏：两排各 6 格，底边再往上留 10% 屏高
            float slot = 118 * _uiScale;
            // Six slots and five gaps end pad units from the right edge. Two rows plus one gap end
            // pad plus 10% of the screen height above the bottom. At 1920×1080 with scale 1: qx =
            // 1920−16−768 = 1136 and qy = 1080−16−248−108 = 708.
            float qx = Screen.width - pad - (slot * 6 + gap * 5);
            float qy = Screen.height - pad - (slot * 2 + gap) - Screen.height * 0.1f;
            // The backing panel reaches one gap beyond the slots on every side, and it is also
            // added to Rects.
            var qbar = new Rect(qx - gap, qy - gap, slot * 6 + gap * 7, slot * 2 + gap * 3);
            Box(qbar, new Color(0f, 0f, 0f, 0.25f));
            Rects.Add(qbar);
            for (int i = 0; i < 12; i++)
            {
                int col = i % 6, rowI = i / 6;   // 第二排是 Shift+数字
                // For example, slot 8 lands in column 2 of the second row and is labelled ⇧3
                // further down.
                var btn0 = new Rect(qx + col * (slot + gap), qy + rowI * (slot + gap), slot, slot);
                bool flash = Time.time < _flash[i];
                Box(btn0, flash ? new Color(1f, 1f, 0.6f, 0.9f) : new Color(0.12f, 0.12f, 0.16f, 0.85f));
                // 槽顶一道金边
                Box(new Rect(btn0.x, btn0.y, btn0.width, 3f * _uiScale), new Color(0.6f, 0.55f, 0.35f, 0.9f));
                var nm0 = SlotName[i];
                // Names longer than four characters are cut to their first four.
                GUI.Label(btn0, string.IsNullOrEmpty(nm0) ? "" : nm0.Length > 4 ? nm0.Substring(0, 4) : nm0, _slotTxt);
                float wait = _cdEnd[i] - Time.time;
                if (wait > 0 && SlotCooldown[i] > 0f)
                {
                    // The dark overlay covers the top of the slot in proportion to the remaining
                    // wait, so it shrinks as the wait runs out. With 3 s left of a 12 s cooldown
                    // it covers a quarter of the slot.
                    float f = Mathf.Clamp01(wait / SlotCooldown[i]);
                    Box(new Rect(btn0.x, btn0.y, btn0.width, btn0.height * f), new Color(0, 0, 0, 0.6f));
                    // Waits of 10 seconds or more show whole seconds; shorter waits show one
                    // decimal.
                    GUI.Label(btn0, wait.ToString(wait >= 10 ? "0" : "0.0"), _slotTxt);   // 剩余时间叠上去
                }
                GUI.Label(new Rect(btn0.x + 4 * _uiScale, btn0.y + 2 * _uiScale, 40 * _uiScale, 30 * _uiScale), (rowI == 0 ? "" : "⇧") + (col + 1), _small);
                // The invisible button spans the whole slot. A click on an empty slot still hits
                // the button but does not call OnSlot.
                if (GUI.Button(btn0, GUIContent.none, GUIStyle.none) && !string.IsNullOrEmpty(nm0))
                    OnSlot?.Invoke(i);
            }
        }

        void Update()
        {
            // 数字键 1~6 触发快捷栏第一排，Shift+数字触发第二排
            if (IsTyping is { } t && t()) return;
            for (int k = 0; k < 6; k++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + k))
                {
                    bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Shift moves the index into the second row, so Shift+2 gives slot 7. Keys on
                    // empty slots are ignored.
                    int i = (shift ? 6 : 0) + k;
                    if (!string.IsNullOrEmpty(SlotName[i])) OnSlot?.Invoke(i);
                }
            }
        }
    }
}
