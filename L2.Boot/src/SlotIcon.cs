/*
 * Keeps a per-character record in PlayerPrefs of paperdoll slots whose displayed item id differs
 * from the item id found in the inventory, so that Real can later swap those slots back. Remember
 * is throttled and writes only when the record changes. Real only reads the record and never
 * writes it.
 */
using System;
using UnityEngine;
using L2.State;

namespace L2.Boot
{
    public static class SlotIcon
    {
        static float _next; static string _last;
        static string Key(string name) => "选角格子图示/" + name;// 角色维持自己的图示，不被收藏箱的图示牵连

        public static void Remember(GameSession s)
        {
            if (s?.World?.Me == null || s.World.My == null || Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 2;// 两秒记一次
            var me = s.World.Me; var my = s.World.My;
            if (string.IsNullOrEmpty(me.Name)) return;
            var b = new System.Text.StringBuilder();
            // Each differing slot becomes "slot:display:real;". For example, slot 5 showing 100
            // over inventory item 200 gives "5:100:200;".
            for (int p = 0; p < 26; p++)
            {
                int oid = my.PaperdollObjectId[p], disp = me.PaperdollDisplay[p];
                if (oid == 0 || disp == 0) continue;
                if (s.Inventory.Items.TryGetValue(oid, out var it) && it.ItemId != disp) b.Append(p).Append(':').Append(disp).Append(':').Append(it.ItemId).Append(';');
            }
            var val = b.ToString(); if (val == _last) return; _last = val;
            PlayerPrefs.SetString(Key(me.Name), val);
            PlayerPrefs.Save();
        }

        // 还原成角色原本那套装扮：显示编号与记下的相符时，换回记下的真身编号
        public static int[] Real(string name, int[] paperdoll)
        {
            var r = (int[])paperdoll.Clone();
            if (string.IsNullOrEmpty(name)) return r;
            var parts = PlayerPrefs.GetString(Key(name), "").Split(';', StringSplitOptions.None);
            foreach (var seg in parts)
            {
                var t = seg.Split(':');
                if (t.Length != 3 || !int.TryParse(t[0], out int p) || !int.TryParse(t[1], out int d) || !int.TryParse(t[2], out int r0)) continue;
                // A slot is replaced only while it still shows the recorded display id, and
                // recorded slots outside the array are skipped.
                if (p < 0 || p >= r.Length || r[p] != d) continue;
                r[p] = r0;
            }
            return r;
        }
    }
}
