/*
 * Shows the respawn choices the server allowed after death and reports the chosen one once. Show
 * stores the DeathInfo and rearms the window, Draw rebuilds the buttons every frame, and the first
 * click sets _sent so further clicks are ignored until Show or Hide.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.State.Combat;
using L2.UI.Common;

namespace L2.UI.Windows
{
    /// <summary>「回村」—— 死了之后弹出来的。
    ///   地点由服务器给：能不能回村、有没有血盟根据地、有没有城堡／要塞／攻城总部、能不能原地复活，都不是客户端猜的。</summary>
    public sealed class RestartWnd
    {
        public Rect ScreenRect;
        public DeathInfo Death;
        public Action<int> OnPick;
        private bool _sent;

        public void Show(DeathInfo d) { Death = d; _sent = false; }
        public void Hide() { Death = null; _sent = false; }

        public void Draw()
        {
            ScreenRect = Rect.zero;
            if (Death == null) return;
            // 按服务器给的那几栏列就行
            var opts = new List<(string, int)>();
            // The numbers 0–5 are the codes handed to OnPick, and they stay fixed no matter which
            // options are present.
            if (Death.CanTeleport) opts.Add(("回到村庄", 0));
            if (Death.ToHideout) opts.Add(("回到血盟根据地", 1));
            if (Death.ToCastle) opts.Add(("回到城堡", 2));
            if (Death.ToFortress) opts.Add(("回到要塞", 3));
            if (Death.ToSiegeHq) opts.Add(("回到攻城总部", 4));
            if (Death.FixedRes) opts.Add(("原地复活", 5));
            // With no options nothing is drawn and ScreenRect stays zero.
            if (opts.Count == 0) return;

            float w = 115;
            // Each button takes 26 units, so three options give 8 + 78 + 9 = 95.
            float bottom = 8 + opts.Count * 26 + 9;   // 顶 8，下边 9
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            var r = L2Gui.Place("回村", new Rect((sw - w) / 2, sh * 0.3f, w, bottom));
            L2Gui.Nine(r, "Windows.Windows_DF_Drawer_Bg", 8);   // 暗窗底图，盖住身后的战斗画面
            ScreenRect = L2Gui.Scr(r);
            for (int i = 0; i < opts.Count; i++)
                if (L2Gui.Button(new Rect(r.x + 9, r.y + 8 + i * 26, 98, 27), opts[i].Item1) && !_sent)
                {
                    _sent = true;
                    OnPick?.Invoke(opts[i].Item2);
                }
        }
    }
}
