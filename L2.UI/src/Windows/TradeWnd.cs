/*
 * Draws two immediate-mode GUI pieces from a TradeState each frame: a centred box asking whether
 * to accept an incoming trade request, and the trade window itself. The window lists your own
 * items that still have an amount not yet offered. Clicking one selects it and fills in its
 * remaining count, and the add button reports the amount through OnAdd. Both offers are shown
 * read-only, and confirm, cancel or closing the window go out through OnConfirm. Control positions
 * come from L2Gui.L when it has a layout entry, otherwise from fixed offsets inside the window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.State.Trade;
using L2.State.Items;
using L2.UI.Common;

namespace L2.UI.Windows
{
	/// <summary>
	/// 交易窗，外加屏中央的交易申请询问框。
	///   InventoryListBack .(6,35,240,153) 背包列表(自己可给的)   TradeNameTextConst (12,192)
	///   MyListBack .(6,208,240,117) 我的报价     OtherListBack .(6,345,240,117) 对方给的
	///   总窗 252x500。
	/// </summary>
	public sealed class TradeWnd
	{
		/// <summary>
		/// Both rects are reset to zero at the start of their draw call and hold a screen-space
		/// rect only when that part was actually drawn this frame.
		/// </summary>
		public Rect ScreenRect; public Rect AskRect;

		const string WN = "TradeWnd";
		public Action<bool> OnAnswer;                 // 应答请求（同意/拒绝）
		/// <summary>
		/// An empty name means unknown, and callers substitute a fallback label.
		/// </summary>
		public Func<int, string> NameOf = _ => "";
		public Func<int, string> ItemName = _ => "";

		/// <summary>
		/// Zero means nothing is selected; the selection is cleared when there is no partner and
		/// after a successful add.
		/// </summary>
		int _sel;                                     // 背包里选中请加入的物
		/// <summary>
		/// Holds the quantity text field contents, prefilled with the item's remaining count when
		/// it is clicked.
		/// </summary>
		string _cnt = "";
		public Action<int, long> OnAdd;               // 加入物品（objectId, 数量）
		public Action<bool> OnConfirm;                // 确定=true / 取消=false

		/// <summary>
		/// Scroll rows for the three grids, passed by ref so each grid keeps its own position
		/// across frames.
		/// </summary>
		int _invRow, _myRow, _otRow;

		/// <summary>中央的交易申请询问框（对方向我发起交易）。</summary>
		public void DrawAsk(TradeState t)
		{
			AskRect = Rect.zero;
			if (t == null || t.AskFrom == 0) return;
			// Sizes are divided by L2Gui.S to work in unscaled units; the box is centred
			// horizontally and placed at 35% of the height.
			float cw = Screen.width / L2Gui.S, ch = Screen.height / L2Gui.S;
			var r = new Rect((cw - 240) / 2, ch * 0.35f, 240, 96);
			L2Gui.Box(r); AskRect = L2Gui.Scr(r);
			string name = NameOf(t.AskFrom); if (name == "") name = "有人";
			L2Gui.Center(new Rect(r.x, r.y + 14, r.width, 18), name + " 请求交易", L2Gui.TextWhite);
			if (L2Gui.Button(new Rect(r.x + 24, r.y + 56, 84, 24), "同意")) OnAnswer?.Invoke(true);
			if (L2Gui.Button(new Rect(r.xMax - 108, r.y + 56, 84, 24), "拒绝")) OnAnswer?.Invoke(false);
		}

		public void Draw(TradeState t)
		{
			ScreenRect = Rect.zero;
			// With no partner the selection is dropped, so a new trade starts with nothing picked.
			if (t == null || t.Partner == 0) { _sel = 0; return; }
			var box = L2Gui.TopSize(WN, new Vector2(252, 500));
			float cw = Screen.width / L2Gui.S;
			// Sits left of centre: with a canvas width of 1000 and box width 252, x = 500 − 252 −
			// 20 = 228, clamped to 0 on narrow screens.
			var r = L2Gui.Place("交易", new Rect(Mathf.Max(0, cw / 2 - box.x - 20), 40, box.x, box.y));
			L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(.07f, .07f, .08f, 1));
			L2Gui.Window(r, "交易", out var close); ScreenRect = L2Gui.Scr(r);
			// Closing the window is reported as a cancel, and nothing else is drawn this frame.
			if (close) { OnConfirm?.Invoke(false); return; }

			// 左上：背包里自己可给的
			L2Gui.Nine(rp("InventoryListBack", 6, 35, 240, 153), "GroupBox.GroupBox_DF");
			var pool = new List<InventoryItem>();
			// Only items with a positive Left value are listed, so a fully offered item disappears
			// from this grid.
			foreach (var it in t.Mine) if (Left(t, it) > 0) pool.Add(it);
			NpcShopWnd.Grid(rp("InventoryList", 11, 40, 232, 144), pool, ref _invRow,
				(it, cell) =>
				{
					L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), Left(t, it), it.Enchant, false, it.ObjectId == _sel);
					L2Gui.TipSource(cell, Title(it));
					if (L2Gui.Hit(L2Gui.Scr(cell))) { _sel = it.ObjectId; _cnt = Left(t, it).ToString(); }
				});

			// 加入栏：显示选中物 + 数量 + 放入
			var q = rp("TradeNameTextConst", 12, 192, 70, 12);
			// The selection is looked up again every frame, so an item that left t.Mine or was
			// fully offered falls back to the hint text.
			InventoryItem selIt = null; foreach (var it in t.Mine) if (it.ObjectId == _sel) selIt = it;
			if (selIt != null && Left(t, selIt) > 0)
			{
				L2Gui.Label(new Rect(q.x, q.y - 1, 30, 14), "数量", L2Gui.TextGray);
				var sty = new GUIStyle(GUI.skin.textField) { fontSize = Mathf.RoundToInt(11 * L2Gui.S) };
				_cnt = GUI.TextField(L2Gui.Scr(new Rect(q.x + 30, q.y - 3, 80, 17)), _cnt, 12, sty);
				if (L2Gui.Button(new Rect(q.x + 116, q.y - 4, 50, 18), "放入"))
					if (long.TryParse(_cnt, out var n) && n > 0) { OnAdd?.Invoke(selIt.ObjectId, Math.Min(n, Left(t, selIt))); _sel = 0; }
			}
			else L2Gui.Label(new Rect(q.x, q.y - 1, 200, 14), "点背包的物品放进交易", L2Gui.TextGray);

			// 左中：我的报价
			var myBack = rp("MyListBack", 6, 208, 240, 117);
			L2Gui.Nine(myBack, "GroupBox.GroupBox_DF");
			if (t.MyOk) L2Gui.Nine(myBack, "GroupBox.GroupBox_DF_2nd");
			NpcShopWnd.Grid(rp("MyList", 11, 213, 232, 108), t.MyOffer, ref _myRow,
				(it, cell) =>
				{
					L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), it.Count, it.Enchant);
					L2Gui.TipSource(cell, Title(it), new[] { "数量 " + it.Count.ToString("N0") });
				});
			if (t.MyOk) L2Gui.Label(new Rect(myBack.xMax - 70, myBack.y - 15, 70, 14), "我已确定", L2Gui.TextGold);

			// 中间：对方名
			string nm = NameOf(t.Partner); if (nm == "") nm = "对方";
			L2Gui.Label(rp("TargetName", 12, 329, 200, 12), nm + (t.TheirOk ? "（已确定）" : ""),
				t.TheirOk ? L2Gui.TextGold : L2Gui.TextWhite);

			// 底：对方给的
			var otBack = rp("OtherListBack", 6, 345, 240, 117);
			L2Gui.Nine(otBack, "GroupBox.GroupBox_DF");
			if (t.TheirOk) L2Gui.Fill(otBack, new Color(.6f, .5f, .15f, .18f));
			NpcShopWnd.Grid(rp("OtherList", 11, 350, 232, 108), t.TheirOffer, ref _otRow,
				(it, cell) =>
				{
					L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), it.Count, it.Enchant);
					L2Gui.TipSource(cell, Title(it), new[] { "数量 " + it.Count.ToString("N0") });
				});

			// The button is still drawn after confirming, but the !t.MyOk check stops a second
			// confirm.
			if (L2Gui.Button(rp("OKButton", 41, 464, 85, 27), t.MyOk ? "已确定" : "确定") && !t.MyOk)
				OnConfirm?.Invoke(true);
			if (L2Gui.Button(rp("CancelButton", 126, 464, 85, 27), "取消")) OnConfirm?.Invoke(false);

			// Uses the named layout rect when it has a width, otherwise the given offset relative
			// to the window rect r.
			Rect rp(string n, float x, float y, float w, float h)
			{ var a = L2Gui.L(WN, n, r); return a.width > 0 ? a : new Rect(r.x + x, r.y + y, w, h); }
		}

		/// <summary>
		/// Count minus every offered entry with the same ObjectId; e.g. Count 100 with offers of 30
		/// and 20 leaves 50.
		/// </summary>
		static long Left(TradeState t, InventoryItem it)
		{
			long n = it.Count;
			foreach (var o in t.MyOffer) if (o.ObjectId == it.ObjectId) n -= o.Count;
			return n;
		}

		string Title(InventoryItem it)
		{
			// An unknown name falls back to the item id, and a positive enchant adds a "+N "
			// prefix.
			string nm = ItemName(it.ItemId); if (nm == "") nm = "物品 " + it.ItemId;
			return (it.Enchant > 0 ? "+" + it.Enchant + " " : "") + nm;
		}
	}
}
