/*
 * Draws a recipe window each GUI frame from a RecipeState. It shows either a scrollable grid of
 * the recipes in the book or, when a recipe is current, a manufacture panel listing that recipe's
 * product, costs and materials. The class keeps only selection, scroll and delete-confirmation
 * state; picks, deletes, making, going back and closing are reported through the Action callbacks.
 * Item names and held counts come from the ItemName and Have delegates.
 */
using System;
using L2.UI.Common;
using UnityEngine;
using L2.Data;
using L2.Data.L2text;
using L2.State.Recipe;
namespace L2.UI.Windows { public sealed class RecipeWnd {
    public Rect ScreenRect; public Action<int> OnPick, OnDelete; public Action OnMake, OnBack, OnClose;
    public Func<int,string> ItemName = (id) => "";
    public Func<int,long> Have = (id) => 0;
    /// <summary>
    /// _sel is the selected recipe id, and 0 means no selection. _trashT is -10 when the delete is
    /// disarmed, because the current time minus -10 is at least 10, which is past the 3-second
    /// window.
    /// </summary>
    int _sel, _row; float _selT, _trashT = -10;
    const int Cols=6, VisRows=8; const float Cell=36;
    public void Draw(RecipeState b){
        // ScreenRect is reset first, so it stays empty on every frame where the window is not
        // drawn.
        ScreenRect = Rect.zero;
        if (b == null || !b.Open) return;
        // A nonzero Current means a recipe has been opened, so the manufacture layout is used;
        // otherwise the book grid is shown.
        bool make = b.Current != 0;
        var sz = L2Gui.TopSize(make ? "RecipeManufactureWnd" : "RecipeBookWnd", make ? new Vector2(254,407) : new Vector2(256,404));
        float sw = Screen.width / L2Gui.S;
        // sw is the screen width in GUI units. The window sits left of centre by its own width
        // plus 20, clamped at 0.
        var r = L2Gui.Place("生产", new Rect(Mathf.Max(0,sw/2-sz.x-20), 40, sz.x, sz.y));
        L2Gui.Fill(new Rect(r.x+3,r.y+3,r.width-6,r.height-6), new Color(0.07f,0.07f,0.08f,1f));
        bool close; L2Gui.Window(r, make?"制作":(b.Dwarven?"矮人配方书":"一般配方书"), out close);
        ScreenRect = L2Gui.Scr(r);
        // Returning here skips drawing the body on the frame the window closes.
        if (close) { OnClose?.Invoke(); return; }
        if (make) DrawMake(r, b); else DrawBook(r, b);
    }
    void DrawBook(Rect r, RecipeState b){
        // Uses the named layout rect when it has width, otherwise the given offsets relative to r.
        Rect P(string q, float x, float y, float w, float h){ var nr=L2Gui.L("RecipeBookWnd",q,r); return nr.width>0?nr:new Rect(r.x+x,r.y+y,w,h); }
        L2Gui.Label(P("txtBook",12,Cell,65,13),"配方", L2Gui.TextHead);
        L2Gui.Value(P("txtCount",149,Cell,100,12), b.Book.Count+" 张", L2Gui.TextGray);
        var items = P("RecipeItem",11,55,237,Cell*VisRows+2);
        L2Gui.Nine(P("SlotBg",6,51,245,297),"GroupBox.GroupBox_DF",3);
        // Ceiling division with a minimum of 1. For example, 13 recipes give (13+5)/6 = 3 rows.
        int rows = Mathf.Max(1,(b.Book.Count+Cols-1)/Cols);
        // Keeps the scroll row in range after the arrow buttons or a deletion. With 20 rows, _row
        // stays between 0 and 12.
        _row = Mathf.Clamp(_row, 0, Mathf.Max(0,rows-VisRows));
        var slotTex = UiTex.Get("ItemWindow.ItemWindow_DF_SlotBox");
        for (int i=0;i<VisRows;i++) for (int col=0;col<Cols;col++){
            var cell = new Rect(items.x+col*(Cell+1), items.y+i*Cell, Cell, Cell);
            L2Gui.TexPart(cell, slotTex, new Rect(0,0,Cell,Cell));
            // Row-major index. For example, _row 2, i 1 and col 3 give (2+1)*6+3 = 21.
            int idx = (_row+i)*Cols+col;
            if (idx >= b.Book.Count) continue;
            int recipe = b.Book[idx];
            var row = Recipes.Get(recipe);
            var inner = new Rect(cell.x+1,cell.y+1,Cell-2,Cell-2);
            L2Gui.ItemCell(inner, UiTex.ItemIcon(row!=null?row.BookItem:0), 0, 0, false, _sel==recipe);
            L2Gui.TipSource(inner, Title(recipe), row!=null?"成功率 "+row.Rate+"%　耗 MP "+row.MpCost:"");
            if (L2Gui.Hit(L2Gui.Scr(inner))){
                // A second click on the same recipe within 3 seconds opens it. Any other click
                // selects the recipe and disarms a pending delete.
                if (_sel==recipe && Time.realtimeSinceStartup-_selT<3){ OnPick?.Invoke(recipe); _sel=0; }
                else { _sel=recipe; _selT=Time.realtimeSinceStartup; _trashT=-10; }
            }
        }
        if (rows>VisRows){
            if (L2Gui.Button(new Rect(items.xMax-14,items.y,14,14),"▲")) _row--;
            if (L2Gui.Button(new Rect(items.xMax-14,items.y+Cell*VisRows-14,14,14),"▼")) _row++;
        }
        // The Contains check hides the hint once the selected recipe is no longer in the book.
        if (_sel!=0 && b.Book.Contains(_sel)){
            L2Gui.Label(new Rect(r.x+12,r.y+358,190,14), Title(_sel)+"（再点一下打开）", L2Gui.TextWhite);
        }
        var trash = P("btnTrash",209,356,39,40);
        var trashIcon = UiTex.Get("InventoryWnd.Inventory_trash");
        if (trashIcon != null) L2Gui.Tex(trash,"InventoryWnd.Inventory_trash");
        else { L2Gui.Fill(trash, new Color(0.18f,0.16f,0.12f,0.9f)); L2Gui.Center(trash,"删除", L2Gui.TextGray); }
        // The delete needs two presses within 3 seconds. The first press only arms it, and any
        // press does nothing while nothing is selected.
        bool armed = (Time.realtimeSinceStartup-_trashT)<3;
        if (armed) L2Gui.Label(new Rect(trash.x-70,trash.y+26,70,12),"再按＝删除", new Color(1f,0.5f,0.45f));
        if (L2Gui.Hit(L2Gui.Scr(trash)) && _sel!=0){ if (armed){ OnDelete?.Invoke(_sel); _sel=0; _trashT=-10; } else _trashT=Time.realtimeSinceStartup; }
    }
    void DrawMake(Rect r, RecipeState b){
        Rect P(string n, float x, float y, float w, float h){ var nr=L2Gui.L("RecipeManufactureWnd",n,r); return nr.width>0?nr:new Rect(r.x+x,r.y+y,w,h); }
        var row = Recipes.Get(b.Current);
        L2Gui.Nine(P("RecipeBg",6,35,241,92),"GroupBox.GroupBox_DF",3);
        // A recipe id missing from Recipes shows a note, but the MP bar and buttons still draw.
        if (row==null) L2Gui.Label(new Rect(r.x+14,r.y+44,220,14),"配方 "+b.Current+"（资料表里没有）", L2Gui.TextGray);
        else {
            var icon = P("texItem",17,44,32,32);
            L2Gui.ItemCell(icon, UiTex.ItemIcon(row.Product), row.Count,0,false,false);
            L2Gui.TipSource(icon, ItemName(row.Product));
            L2Gui.Label(new Rect(r.x+56,r.y+43,190,12), ItemName(row.Product), L2Gui.TextWhite);
            L2Gui.Label(P("txtMP",55,62,55,12),"耗 MP", L2Gui.TextGray);
            L2Gui.Label(P("txtMPConsume",119,62,55,12), row.MpCost.ToString(), L2Gui.TextWhite);
            L2Gui.Label(P("txtSuccess",56,77,48,12),"成功率", L2Gui.TextGray);
            L2Gui.Label(P("txtSuccessRate",119,77,55,12), row.Rate+"%", L2Gui.TextWhite);
            L2Gui.Label(P("txtResult",56,92,48,12),"成品数", L2Gui.TextGray);
            L2Gui.Label(P("txtResultValue",119,92,43,12), row.Count.ToString(), L2Gui.TextWhite);
            L2Gui.Label(P("txtChunk",15,133,240,12),"需要的材料（有／要）", L2Gui.TextHead);
            L2Gui.Nine(P("ItemSlotBg",6,147,241,117),"GroupBox.GroupBox_DF",3);
            var sheet = P("ItemWnd",11,153,232,107);
            // At most 18 materials are shown, in 6 columns by 3 rows. For example, k=7 lands at
            // column 1, row 1.
            for (int k=0;k<row.Mats.Count && k<18;k++){
                var mat = row.Mats[k];
                var ic = new Rect(sheet.x+k%6*37, sheet.y+k/6*36, 34, 34);
                long have = Have(mat.Item);
                L2Gui.ItemCell(ic, UiTex.ItemIcon(mat.Item),0,0,false,false);
                // The count turns red when the held amount is below the required amount.
                L2Gui.Center(new Rect(ic.x-2,ic.yMax-11,38,10), have+"/"+mat.Count, have>=mat.Count?L2Gui.TextWhite:new Color(1f,0.5f,0.45f));
                L2Gui.TipSource(ic, ItemName(mat.Item), "需要 "+mat.Count+"　身上 "+have);
            }
        }
        L2Gui.Nine(P("MpGroupBg",6,270,241,26),"GroupBox.GroupBox_DF",3);
        L2Gui.Label(new Rect(r.x+14,r.y+277,56,12),"MP", L2Gui.TextGray);
        // Max(1) keeps the gauge maximum above zero when MaxMp is 0.
        L2Gui.Gauge(P("barMp",75,277,166,12),"MP",b.CurMp,Mathf.Max(1,b.MaxMp), b.CurMp+"/"+b.MaxMp);
        L2Gui.Nine(P("ResultBg",6,316,241,57),"GroupBox.GroupBox_DF",3);
        // Waiting takes priority over the result. LastResult 1 means success, 0 means failure, and
        // any other value shows the prompt.
        string msg = b.Waiting?"制作中……": b.LastResult==1?"制作成功！": b.LastResult==0?"制作失败，材料消失了":"按「制作」开始";
        L2Gui.Label(P("txtMsg",13,339,240,12), msg, b.LastResult==1?L2Gui.TextGold:b.LastResult==0?new Color(1f,0.5f,0.45f):L2Gui.TextWhite);
        // The button is evaluated before the Waiting check, so it still draws while a make is
        // pending but does not fire.
        if (L2Gui.Button(P("btnManufacture",9,375,80,27),"制作") && !b.Waiting) OnMake?.Invoke();
        if (L2Gui.Button(P("btnPrev",88,375,80,27),"上一步")) OnBack?.Invoke();
        if (L2Gui.Button(P("btnClose",167,375,80,27),"关闭")) OnClose?.Invoke();
    }
    /// <summary>
    /// Falls back to the recipe id when the recipe is unknown or its product name is empty.
    /// </summary>
    string Title(int id){ var row=Recipes.Get(id); string n = row==null?"":ItemName(row.Product); return n=="" ? "配方 "+id : n; }
} }
