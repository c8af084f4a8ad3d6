/*
 * Draws, while Open is set, a window for moving items into or out of storage; the direction comes
 * from w.Deposit. Picks are kept in _move as objectId → amount. Each click on the top grid adds
 * one, and the top grid shows only what is left. The bottom grid shows what has been picked, and
 * its step buttons adjust the selected entry. OK sends the picked list through OnSend and closes
 * the window. All picks reset when the state's Serial changes.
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
	/// 仓库 / 货运 存取窗。
	/// 上格可动的物品列表 + 底下清单（数量 −10/−1/+1/+10/全部），
	/// 底部 金币 + 确定/取消。
	/// </summary>
	public sealed class WarehouseWnd
	{
		/// <summary>
		/// Set by the caller; the window clears it on close, cancel or a successful send.
		/// </summary>
		public bool Open;
		public Rect ScreenRect;
		public Func<int, string> ItemName = _ => "";
		/// <summary>
		/// Receives the deposit flag and (objectId, amount) pairs, each amount above zero.
		/// </summary>
		public Action<bool, List<(int objId, long n)>> OnSend;   // 存放=true

		/// <summary>
		/// Index 0 is blank, so Kind values outside 1–4 fall back to a generic title.
		/// </summary>
		static readonly string[] Kinds = { "", "个人仓库", "血盟仓库", "城堡仓库", "货运" };

		const string WN = "WarehouseWnd";
		/// <summary>
		/// Set keeps each amount between 1 and the item's Count. Top-grid clicks only reach items
		/// with some amount left, so amounts never exceed Count.
		/// </summary>
		readonly Dictionary<int, long> _move = new Dictionary<int, long>();   // 要动的 objectId => 数量
		/// <summary>
		/// Starts at −1 so the first draw always resets.
		/// </summary>
		int _serial = -1;
		int _topRow, _botRow;
		int _sel;                                      // 底下选中的清单物
		string _note = "";

		public void Draw(WarehouseState w)
		{
			ScreenRect = Rect.zero;
			if (!Open || w == null) return;
			// A new Serial means new storage contents, so picks, scroll, selection and note are
			// cleared.
			if (_serial != w.Serial) { _serial = w.Serial; _move.Clear(); _topRow = _botRow = 0; _sel = 0; _note = ""; }
			var box = L2Gui.TopSize(WN, new Vector2(252, 395));
			float cw = Screen.width / L2Gui.S;
			var r = L2Gui.Place("仓库", new Rect(Mathf.Max(0, cw / 2 - box.x - 20), 80, box.x, box.y));
			L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(.07f, .07f, .08f, 1));
			string kind = w.Kind > 0 && w.Kind < Kinds.Length ? Kinds[w.Kind] : "仓库";
			L2Gui.Window(r, kind + (w.Deposit ? "（存放）" : "（取回）"), out var close);
			// Closing does not send anything; the picks stay until Serial changes.
			if (close) { Open = false; return; }
			ScreenRect = L2Gui.Scr(r);

			// 上格：这边给的（存=背包 / 取=仓库里的）
			L2Gui.Label(rp("TopText", 12, 35, 120, 13), w.Deposit ? "背包" : kind, L2Gui.TextGray);
			L2Gui.Nine(rp("TopListBg", 6, 51, 245, 117), "GroupBox.GroupBox_DF");
			var pool = new List<InventoryItem>();
			foreach (var it in w.Items) if (it.Count - Moving(it) > 0) pool.Add(it);
			NpcShopWnd.Grid(rp("TopList", 11, 56, 237, 108), pool, ref _topRow,
				(it, cell) =>
				{
					L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), it.Count - Moving(it), it.Enchant);
					L2Gui.TipSource(cell, Title(it), new[] { "数量 " + it.Count.ToString("N0") });
					// Each click adds one. An item with Count 5 takes five clicks, then leaves the
					// top grid.
					if (L2Gui.Hit(L2Gui.Scr(cell))) { _move[it.ObjectId] = Moving(it) + 1; _sel = it.ObjectId; }
				});

			// 底下：要动的清单
			L2Gui.Label(rp("BottomText", 12, 176, 60, 12), w.Deposit ? "存放清单" : "取回清单", L2Gui.TextGray);
			InventoryItem selIt = null;
			// The selected entry must still be in _move, otherwise no step buttons show.
			foreach (var it in w.Items) if (it.ObjectId == _sel && _move.ContainsKey(it.ObjectId)) selIt = it;
			if (selIt != null)
			{
				// Buttons start 72 right of the window edge, 30 apart: −10, −1, +1 and +10, then
				// the all button at +192.
				float bx = r.x + 72, y = rp("BottomText", 12, 176, 60, 12).y - 3;
				(string t, long d)[] steps = { ("-10", -10), ("-1", -1), ("+1", 1), ("+10", 10) };
				foreach (var s in steps)
				{
					// Set clamps the result. With 3 picked, −10 gives 0, which removes the entry
					// and clears the selection. With 8 of 10 picked, +10 gives 10.
					if (L2Gui.Button(new Rect(bx, y, 28, 17), s.t)) Set(selIt, Moving(selIt) + s.d);
					bx += 30;
				}
				if (L2Gui.Button(new Rect(bx, y, 36, 17), "全部")) Set(selIt, selIt.Count);
			}
			L2Gui.Nine(rp("BottomListBg", 6, 192, 245, 117), "GroupBox.GroupBox_DF");
			var picked = new List<InventoryItem>();
			foreach (var it in w.Items) if (Moving(it) > 0) picked.Add(it);
			NpcShopWnd.Grid(rp("BottomList", 11, 198, 237, 108), picked, ref _botRow,
				(it, cell) =>
				{
					L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), Moving(it), it.Enchant, false, it.ObjectId == _sel);
					L2Gui.TipSource(cell, Title(it), new[] { "数量 " + Moving(it).ToString("N0") });
					if (L2Gui.Hit(L2Gui.Scr(cell)))
					{
						// Clicking the already-selected entry removes it from the list entirely.
						if (_sel == it.ObjectId) { _move.Remove(it.ObjectId); _sel = 0; }   // 再点移出清单
						else _sel = it.ObjectId;
					}
				});

			// 底部 金币 + 确定/取消
			L2Gui.Nine(rp("bottominformationBg", 6, 315, 245, 45), "GroupBox.GroupBox_DF");
			L2Gui.Label(rp("AdenaConstText", 108, 341, 36, 13), "金币", L2Gui.TextGray);
			L2Gui.Value(rp("AdenaText", 151, 341, 93, 17), w.Adena.ToString("N0"));
			// The note appears only after OK with nothing picked, and stays until Serial changes.
			if (_note != "") L2Gui.Label(new Rect(r.x + 12, rp("bottominformationBg", 6, 315, 245, 45).y + 6, 95, 32), _note, L2Gui.TextGold);
			if (L2Gui.Button(rp("OKButton", 44, 363, 85, 27), "确定"))
			{
				if (picked.Count == 0) _note = "先点上面的物品";
				else
				{
					var list = new List<(int, long)>();
					// Built from picked, which was computed earlier this frame.
					foreach (var it in picked) list.Add((it.ObjectId, Moving(it)));
					OnSend?.Invoke(w.Deposit, list);
					Open = false;
				}
			}
			if (L2Gui.Button(rp("CancelButton", 130, 363, 85, 27), "取消")) Open = false;

			Rect rp(string n, float x, float y, float wd, float h)
			{ var a = L2Gui.L(WN, n, r); return a.width > 0 ? a : new Rect(r.x + x, r.y + y, wd, h); }
		}

		/// <summary>
		/// Items not in the map count as zero picked.
		/// </summary>
		long Moving(InventoryItem it) { return _move.TryGetValue(it.ObjectId, out var n) ? n : 0; }
		void Set(InventoryItem it, long n)
		{
			// Amounts at or below zero remove the entry, and amounts above Count are cut to Count.
			n = Math.Max(0, Math.Min(n, it.Count));
			if (n == 0) { _move.Remove(it.ObjectId); _sel = 0; } else _move[it.ObjectId] = n;
		}
		string Title(InventoryItem it)
		{
			string nm = ItemName(it.ItemId); if (nm == "") nm = "物品 " + it.ItemId;
			return (it.Enchant > 0 ? "+" + it.Enchant + " " : "") + nm;
		}
	}
}
