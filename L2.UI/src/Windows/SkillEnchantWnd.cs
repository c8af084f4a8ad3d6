/*
 * Draws a skill-enchant window each frame in immediate-mode GUI: a hint bar, the skill before and
 * after, a grid of enchant routes, required materials, SP and adena, and action buttons. Skill
 * data, names, icons and inventory counts come in through the delegate fields set by the owner.
 * The picked cell, blessed toggle, route scroll offset and note text persist between Draw calls.
 * Picking a cell or toggling blessed calls OnDetail, and the caller is expected to supply the
 * matching detail as e.Cur. The enchant button calls OnEnchant only once that detail's level
 * matches the pick and SP suffices.
 */
using System; using System.Collections.Generic; using UnityEngine; using L2.UI.Common;
// 技能强化。SP 是超过才变色。
namespace L2.UI.Windows {
public sealed class SkillEnchantWnd
{
    /// <summary>
    /// Layout name used both for the window size lookup and for each named element lookup in P.
    /// </summary>
    const string WN="MagicSkillDrawerWnd";
    public bool Open; public Rect ScreenRect;
    public Rect Beside;// 窗口贴在它右边
    public Func<int,string> Name=id=>"";// 技能名
    public Func<int,string> Icon=id=>"";
    public Func<int,int,string> Desc=(id,lv)=>"";// 技能(id,等级)的描述
    public Func<int,string> ItemName=id=>"";public Func<int,Texture2D> ItemIcon=id=>null;public Func<int,long> Have=id=>0;
    public Func<long> Sp=()=>0;public Func<long> Adena=()=>0;public Func<int> MyLevel=()=>0;
    public Func<int,int,bool> LevelExists=(id,lv)=>true;// 这个路线的这一级是否存在
    public Action<int,int,int> OnDetail; public Action<int,int,int> OnEnchant;//(0=一般,1=受祝福,3=变更路线,skillId,level)
    /// <summary>
    /// _pickType is -1 when nothing is picked, and _routeTop is the index of the first route row
    /// shown.
    /// </summary>
    bool _safe;int _pickLevel,_pickType=-1,_routeTop;string _note="";
    public void Draw(L2.State.Skills.SkillEnchantState e,int myLevelOfSkill)
    {
        // ScreenRect is cleared first so it stays zero on frames where the window is closed or has
        // no state.
        ScreenRect=Rect.zero;if(!Open||e==null)return;
        Vector2 sz=L2Gui.TopSize(WN,new Vector2(447,513));
        float W=Screen.width/L2Gui.S,H=Screen.height/L2Gui.S;
        // Keeps the window to the right of Beside but pulls it left so it never runs past the
        // screen edge; y is clamped into the screen height.
        Rect r=L2Gui.Place("技能强化",new Rect(Mathf.Min(Beside.xMax+2,W-sz.x),Mathf.Clamp(Beside.y,0,Mathf.Max(0,H-sz.y)),sz.x,sz.y));
        L2Gui.Fill(new Rect(r.x+3,r.y+3,r.width-6,r.height-6),new Color(0.07f,0.07f,0.08f,1f));
        bool wx;L2Gui.Window(r,"技能强化",out wx);if(wx){Open=false;return;}
        ScreenRect=L2Gui.Scr(r);
        float bx=r.x,by=r.y+27;
        // Uses the layout rect when the lookup returns a positive width; otherwise falls back to
        // the given offset from the area under the title bar.
        Rect P(string id,float lx,float ly,float w,float h){Rect rr=L2Gui.L(WN,id,r);return rr.width>0?rr:new Rect(bx+lx,by+ly,w,h);}
        // 说明条
        Rect info=P("ResearchGuideBg",8,8,431,60);L2Gui.Nine(info,"GroupBox.GroupBox_DF",3);
        string tip=e.SkillId==0?"在技能视窗点选要强化的技能。":MyLevel()<76?"76 级以上、完成三次转职才能强化技能。":!e.HasInfo?"这个技能不能强化，或服务器还没回资料。":!e.CanEnchant?"这个技能已经强化到最高了。":"选「强化方式」里框起来的那一格，看所需材料，再按「技能强化」。勾「受祝福的技能强化」失败不会退回。";
        L2Gui.Label(new Rect(info.x+8,info.y+6,info.width-16,16),tip,L2Gui.TextGray);
        if(_note!="")L2Gui.Label(new Rect(info.x+8,info.y+26,info.width-16,16),_note,L2Gui.TextGold);
        // The result banner shows for three seconds after ResultTime; a negative LastResult means
        // there is no result, and 1 means success.
        if(e.LastResult>=0&&(DateTime.UtcNow-e.ResultTime).TotalSeconds<3)L2Gui.LabelCenter(new Rect(info.x,info.y+40,info.width,16),
            e.LastResult==1?"强化成功！":"强化失败，技能退回原本等级。",e.LastResult==1?new Color(1,0.85f,0.35f):new Color(1,0.4f,0.35f));
        // Prefers the caller's own level of the skill when a skill is selected, since e.Level may
        // lag behind it.
        int lv=e.SkillId!=0&&myLevelOfSkill>0?myLevelOfSkill:e.Level;
        // —— 技能框 ——
        L2Gui.Head(P("ResearchSkillTitle",15,74,200,18),"强化前技能");
        SkillBox(P("ResearchSkillBg",8,90,213,100),e.SkillId,lv);
        L2Gui.Tex(P("ExpectationSkillArrow",217,104,17,13),"SkillWnd_DF_ExpectationSkillArrow");
        L2Gui.Head(P("ExpectationSkillTitle",233,74,200,18),"强化后技能");
        L2.State.Skills.SkillEnchantState.Detail d=e.Cur;Rect after=P("ExpectationSkillBg",226,90,213,100);
        if(d!=null&&d.SkillId==e.SkillId)SkillBox(after,d.SkillId,d.Level);else L2Gui.Nine(after,"GroupBox.GroupBox_DF",3);
        if(d!=null)L2Gui.Label(P("SucessProbablity",232,171,201,17),"成功率 : "+d.Chance+"%",L2Gui.TextGold);
        // —— 强化路线（一次最多三条，超过三条才显示上下钮）——
        L2Gui.Head(P("ResearchRootTitle",15,196,300,18),"强化方式");
        Rect route=P("ResearchRootBg",8,213,431,132);L2Gui.Nine(route,"GroupBox.GroupBox_DF",3);
        List<int> routes=RouteList(e,lv);
        // Enchanted levels encode route*100+count, so level 203 gives route 2 at +3; levels up to
        // 100 give route 0 and count 0.
        int curR=lv>100?lv/100:0,curN=lv>100?lv%100:0;// 当前路线第几次
        // Resets the scroll when the route list has shrunk below the saved top row.
        if(_routeTop>Math.Max(0,routes.Count-3))_routeTop=0;
        int page=Math.Max(0,curN/10);// 显示的这页第几「10」开始
        for(int row=0;row<3;row++)
        {
            int ri=_routeTop+row;if(ri>=routes.Count)break;
            int rn=routes[ri];// 路线编号
            for(int col=0;col<10;col++)
            {
                // Other routes show the ten-cell page holding curN, which marks the route-change
                // cell; the current route shows the page holding curN+1. With curN=10, other
                // routes show +1..+10 and the current route shows +11..+20, so level 311 is route
                // 3 at +11.
                int n=(rn!=curR&&curN>0?(curN-1)/10:page)*10+col+1,level=rn*100+n;
                Rect box=P($"ResearchRoot_{row+1}_{col}",13+col*43,218+row*43,34,34);
                // Dims the slot and skips all input for levels that LevelExists rejects.
                if(!LevelExists(e.SkillId,level)){L2Gui.Fill(box,new Color(0,0,0,0.35f));continue;}// 没有这一级就没这格
                // An unenchanted skill can start any route at +1; otherwise the next step is on
                // the current route, or a switch to the same count on another route.
                bool doneR=rn==curR&&n<=curN, cand=e.CanEnchant&&(curR==0?n==1:rn==curR&&n==curN+1), other=curR!=0&&rn!=curR&&n==curN;
                L2Gui.Nine(box,"GroupBox.GroupBox_DF_2nd",2);
                L2Gui.Fill(new Rect(box.x+2,box.y+2,box.width-4,box.height-4),
                    doneR?new Color(0.55f,0.42f,0.12f,0.9f):cand?new Color(0.22f,0.32f,0.45f,0.9f):other?new Color(0.25f,0.2f,0.35f,0.9f):new Color(0.1f,0.1f,0.1f,0.8f));
                L2Gui.Center(box,"+"+n,(doneR||cand||other)?L2Gui.TextWhite:L2Gui.TextGray);
                if(level==_pickLevel)L2Gui.TexPart(box,"ItemWindow.ItemWindow_DF_Frame_Over",new Rect(0,0,34,34));
                if(col==0)L2Gui.TipSource(box,RouteName(e.SkillId,level),Desc(e.SkillId,level));
                if((cand||other)&&L2Gui.Hit(L2Gui.Scr(box),false))
                {
                    // A route change is always type 3, whatever the blessed box says.
                    _pickLevel=level;_pickType=other?3:(_safe?1:0);_note="";// 变更路线=3
                    OnDetail?.Invoke(_pickType,e.SkillId,level);
                }
            }
        }
        if(routes.Count>3)
        {   // 上下钮
            Rect up=new Rect(route.xMax-20,route.y+2,18,18),dn=new Rect(route.xMax-20,route.yMax-20,18,18);
            if(L2Gui.Button(up,"▲"))_routeTop=Math.Max(0,_routeTop-1);
            // Scrolling stays within 0 and Count-3, so three rows are always filled.
            if(L2Gui.Button(dn,"▼"))_routeTop=Math.Min(routes.Count-3,_routeTop+1);
        }
        // —— 材料 ——
        L2Gui.Head(P("EnchantMaterialTitle",15,351,200,18),"所需材料");
        Rect boxr=P("SafeEnchant",313,351,123,13);
        L2Gui.Tex(new Rect(boxr.x,boxr.y,13,13),_safe?"CheckBox_checked":"CheckBox");
        L2Gui.Label(new Rect(boxr.x+16,boxr.y-2,120,16),"受祝福的技能强化",L2Gui.TextGray);
        if(L2Gui.Hit(L2Gui.Scr(new Rect(boxr.x-4,boxr.y-6,130,24)),false))
        {
            _safe=!_safe;
            // Re-requests detail for a normal pick so the blessed state is reflected; a
            // route-change pick is left as it is.
            if(_pickLevel!=0&&_pickType!=3){_pickType=_safe?1:0;OnDetail?.Invoke(_pickType,e.SkillId,_pickLevel);}
        }
        Rect mat=P("EnchantMaterialIconBg",8,368,431,43);L2Gui.Nine(mat,"GroupBox.GroupBox_DF",3);
        var rows=new List<(int id,long n)>();
        // At most two rows are built, a book of count 1 and the adena cost, so the third slot
        // stays empty.
        if(d!=null){if(d.BookNeeded&&d.BookId>0)rows.Add((d.BookId,1));if(d.Adena>0)rows.Add((d.AdenaId,d.Adena));}
        for(int i=0;i<3;i++)
        {
            Rect ic=P("EnchantMaterialIcon_"+i,13+i*142,372,34,34);
            L2Gui.Tex(new Rect(ic.x-1,ic.y,36,36),"ItemWindow_DF_Slotbox_2x2");
            if(i<rows.Count)
            {
                var m=rows[i];
                L2Gui.ItemCell(ic,ItemIcon(m.id),0);
                // The amount turns red when the owned count is below the required count.
                bool got=Have(m.id)>=m.n;
                L2Gui.Label(new Rect(ic.xMax+9,ic.y+2,95,15),ItemName(m.id),L2Gui.TextWhite);
                L2Gui.Label(new Rect(ic.xMax+9,ic.y+17,95,15),m.n.ToString("N0"),got?L2Gui.TextGray:new Color(1,0.4f,0.35f));
            }
        }
        // —— 我的 SP / 金币 ——
        Rect sp=P("MySpBg",8,416,213,32);L2Gui.Nine(sp,"GroupBox.GroupBox_DF",3);
        long spNeed=d!=null?d.Sp:0;
        L2Gui.Label(new Rect(sp.x+8,sp.y+9,50,14),"SP",L2Gui.TextGray);
        // The SP value turns red only when the requirement is strictly greater than what the
        // player has.
        L2Gui.Value(new Rect(sp.xMax-118,sp.y+8,111,16),Sp().ToString("N0")+(spNeed>0?" / "+spNeed.ToString("N0"):""),spNeed>Sp()?new Color(1,0.4f,0.35f):(Color?)null);
        Rect ad=P("MyAdenaBg",226,416,213,32);L2Gui.Nine(ad,"GroupBox.GroupBox_DF",3);
        L2Gui.Label(new Rect(ad.x+8,ad.y+9,50,14),"金币",L2Gui.TextGray);
        L2Gui.Tex(new Rect(ad.xMax-140,ad.y+10,18,13),"Icon_DF_Common_Adena");
        L2Gui.Value(new Rect(ad.xMax-118,ad.y+8,111,16),Adena().ToString("N0"));
        if(L2Gui.Button(P("btnGuide",7,452,84,27),"求助")){_note="一般强化失败会退回原等级；受祝福的强化要「受祝福的技能强化书」，失败不退。";}
        if(L2Gui.Button(P("btnResearch",205,452,150,27),_pickType==3?"变更路线":"技能强化"))
        {
            // The detail must belong to the picked level; a stale or missing reply asks the user
            // to pick again.
            if(d==null||_pickLevel==0||d.Level!=_pickLevel){_note="先在「强化方式」点选一格。";}
            else if(d.Sp>Sp()){_note="SP 不够。";}
            else{_note="";OnEnchant?.Invoke(_pickType,e.SkillId,_pickLevel);_pickLevel=0;_pickType=-1;}
        }
        if(L2Gui.Button(P("btnClose",356,452,84,27),"关闭")){Open=false;}
    }
    /// <summary>
    /// Leaves the blessed checkbox as it is and clears only the pick, the note and the scroll.
    /// </summary>
    public void Reset(){_pickLevel=0;_pickType=-1;_note="";_routeTop=0;}
    void SkillBox(Rect box,int id,int lv)
    {
        // An id of zero draws just the empty frame.
        L2Gui.Nine(box,"GroupBox.GroupBox_DF",3);if(id==0)return;
        Rect ic=new Rect(box.x+4,box.y+5,34,34);
        L2Gui.Tex(new Rect(ic.x-1,ic.y-1,36,36),"ItemWindow_DF_Slotbox_2x2");
        L2Gui.ItemCell(ic,UiTex.Get(Icon(id)),0);
        string nm=Name(id);if(nm=="")nm="技能 "+id;
        // Enchanted levels show as "+count", so 203 reads "Lv +3".
        L2Gui.Label(new Rect(box.x+46,box.y+9,box.width-50,16),nm+"  Lv "+(lv>100?"+"+(lv%100):lv.ToString()),L2Gui.TextWhite);
        if(lv>100)L2Gui.Label(new Rect(box.x+46,box.y+23,box.width-50,16),RouteName(id,lv)+" +"+(lv%100),L2Gui.TextGold);
        // The description is cut to 60 characters in the box, while the tooltip keeps the full
        // text.
        string desc=Desc(id,lv)??"";if(desc.Length>60)desc=desc.Substring(0,60)+"…";
        var st=new GUIStyle(GUI.skin.label){wordWrap=true,fontSize=Mathf.RoundToInt(10*L2Gui.S),normal={textColor=L2Gui.TextGray}};
        GUI.Label(L2Gui.Scr(new Rect(box.x+6,box.y+44,box.width-12,box.height-48)),desc,st);
        L2Gui.TipSource(ic,nm,Desc(id,lv));
    }
    // 强化过的路线（cur 是当前这一级）
    static List<int> RouteList(L2.State.Skills.SkillEnchantState e,int cur)
    {
        // A sorted set gives distinct route numbers in ascending order, so rows keep a stable
        // order.
        var set=new SortedSet<int>();
        foreach(int v in e.Routes)if(v>100)set.Add(v/100);
        if(cur>100)set.Add(cur/100);
        return new List<int>(set);
    }
    string RouteName(int id,int lv)
    {   // 从描述「……强化XXX:……」取路线名
        // Takes the text after the last "强化" up to the next ASCII or full-width colon; "…强化XYZ:…"
        // yields "XYZ".
        string d=Desc(id,lv)??"";
        int k=d.LastIndexOf("强化");
        if(k>=0)
        {
            int c=d.IndexOfAny(new[]{':','：'},k);
            // Accepts only names of 1 to 8 characters; otherwise it falls back to a route-number
            // label.
            if(c>k+2&&c-k-2<=8)return d.Substring(k+2,c-k-2);
        }
        return "路线 "+(lv/100);
    }
}
}
