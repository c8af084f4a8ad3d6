/*
 * Draws the fishing mini-window from a RideFishState on each call. Nothing is drawn unless a fight
 * is on or a result arrived less than four seconds ago. Otherwise it shows a water panel with a
 * bobbing line, a status message, hint labels, an HP/MP gauge with a countdown and, while the
 * fight lasts, two buttons that pass a skill number to OnSkill. ScreenRect is set to zero at the
 * start of every call and filled only when the window is drawn, so a caller reading it after Draw
 * learns whether and where the window is.
 */
using UnityEngine;
using L2.State.Social;
using L2.UI.Common;

namespace L2.UI.Windows {

// 钓鱼时一条小窗：水面 + 鱼影 + 提示 + 血槽 + 倒计时 + 两个按钮。没有关闭钮。
public sealed class FishWnd {
    /// <summary>
    /// The 提竿 button sends 1313 and the 收线 button sends 1314.
    /// </summary>
    public System.Action<int> OnSkill;            // 提竿 / 收线，就是发那个 skill
    public Rect ScreenRect;

    public void Draw(RideFishState f) {
        ScreenRect = Rect.zero;
        if (f == null) return;
        // A negative Result means no result yet. For example, a ResultAt 2.5 s ago gives done, but
        // 4.1 s ago hides the window.
        bool done = !f.Fishing && f.Result >= 0 && (System.DateTime.UtcNow - f.ResultAt).TotalSeconds < 4;
        if (!f.Fighting && !done) return;                    // 钓完停一会儿让人看结果

        float SW = Screen.width / L2Gui.S;
        Rect w = L2Gui.Place("钓鱼", L2Gui.TopPos("FishViewportWnd", 266, 297,
                                                  new Rect(SW - 266 - 20, 100, 266, 297)));
        L2Gui.Fill(new Rect(w.x + 3, w.y + 3, w.width - 6, w.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
        bool _x; L2Gui.Window(w, "钓鱼", out _x);
        ScreenRect = L2Gui.Scr(w);

        // 鱼影：一条小横向波纹来回游
        Rect sea = new Rect(w.x + 7, w.y + 36, 251, 200);
        L2Gui.Fill(sea, new Color(0.05f, 0.18f, 0.32f, 1));
        // Uses realtimeSinceStartup, so the line swings between -6 and +6 units over about 3.14 s
        // whatever Time.timeScale is.
        float bob = Mathf.Sin(Time.realtimeSinceStartup * 2f) * 6;
        L2Gui.Fill(new Rect(sea.x, sea.y + 40 + bob, sea.width, 2), new Color(0.4f, 0.7f, 0.9f, 0.4f));

        // When done, a Result of 1 means caught and any other result means the fish escaped.
        // During the fight, a Mode of 1 asks for 收线 and any other Mode asks for 提竿.
        string msg = done
            ? (f.Result == 1 ? "钓到了！" : "鱼跑了……")
            : (f.Mode == 1 ? "鱼在挣扎！→ 收线" : "鱼在休息 → 提竿");
        // The style is built on every call so the font size follows the current L2Gui.S.
        var st = new GUIStyle(GUI.skin.label) {
            fontSize = Mathf.RoundToInt(16 * L2Gui.S), alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold
        };
        st.normal.textColor = done
            ? (f.Result == 1 ? L2Gui.TextGold : new Color(1, 0.5f, 0.45f))
            : (f.Mode == 1 ? new Color(1, 0.55f, 0.35f) : new Color(0.6f, 0.9f, 1));
        GUI.Label(L2Gui.Scr(new Rect(sea.x, sea.y + 70, sea.width, 40)), msg, st);

        if (f.LastGood == 1) L2Gui.LabelCenter(new Rect(sea.x, sea.y + 120, sea.width, 16), "用对了！", L2Gui.TextGold);
        else if (f.LastGood == 2) L2Gui.LabelCenter(new Rect(sea.x, sea.y + 120, sea.width, 16), "用错了", new Color(1, 0.5f, 0.45f));
        if (f.Deceptive) L2Gui.LabelCenter(new Rect(sea.x, sea.y + 140, sea.width, 16), "（这条鱼会假动作）", L2Gui.TextGray);

        // 血槽 + 倒计时
        Rect hp = new Rect(w.x + 17, w.y + 250, 232, 16);
        // Max(1, MaxHp) keeps the maximum passed to Gauge at least 1 when MaxHp is zero or
        // negative, while the text still shows the raw values.
        L2Gui.Gauge(hp, f.PurpleBar ? "MP" : "HP", f.Hp, System.Math.Max(1, f.MaxHp), f.Hp + "/" + f.MaxHp);
        L2Gui.Label(new Rect(hp.x + 98, hp.y - 18, 60, 14), "⏱ " + f.Time + " 秒", L2Gui.TextWhite);

        // The buttons are hidden during the result pause, so no skill can be sent after the fight
        // has ended.
        if (!done) {
            if (L2Gui.Button(new Rect(w.x + 17, w.y + 268, 112, 26), "提竿")) OnSkill?.Invoke(1313);
            if (L2Gui.Button(new Rect(w.x + 137, w.y + 268, 112, 26), "收线")) OnSkill?.Invoke(1314);
        }
    }
}

}
