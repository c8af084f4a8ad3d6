/*
 * Maps skills to cast animations using two tab-separated files in RaceModels.AnimationsDir, each
 * loaded once on first use. Letter gives a skill's animation letter. Kind sorts that letter into a
 * cast style, and Sequence combines it with class and weapon to find a clip sequence and a hold
 * value. A missing file leaves its table empty, so Letter returns an empty string and Sequence
 * returns false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace L2.Actor.Presence
{
    // 技能施放的动作：技能编号 → 动作字母（技能动作.tsv），
    // 再按职业、武器、字母查动作序列（技能动作真表.tsv）。
    public static class SkillAnims
    {
        static Dictionary<int, string> _letter;

        static void Load()
        {
            _letter = new Dictionary<int, string>();
            // 技能动作.tsv：每行 技能编号<Tab>动作字母
            string path = System.IO.Path.Combine(RaceModels.AnimationsDir ?? "", "技能动作.tsv");
            if (!System.IO.File.Exists(path)) { Debug.Log("[技能动作] 没有 " + path); return; }
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                // Blank lines and lines starting with # are skipped, only the first two fields
                // count, and a repeated id keeps the last letter. Example: "1234<Tab>S" maps skill
                // 1234 to "S".
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                int id;
                if (f.Length < 2 || !int.TryParse(f[0], out id)) continue;
                _letter[id] = f[1].Trim();
            }
            Debug.Log("[技能动作] " + _letter.Count + " 个技能");
        }

        // 序列真表（技能动作真表.tsv）：每行 职业<Tab>武器<Tab>字母<Tab>保持<Tab>以 > 分隔的动作序列（空或 — 表示不播）。
        public static bool HasTable { get { if (_seq == null) LoadSeq(); return _seq.Count > 0; } }
        /// <summary>
        /// The key is class|weapon|letter, compared without regard to case; the value is the hold
        /// number followed by the clip names.
        /// </summary>
        static Dictionary<string, ValueTuple<int, string[]>> _seq;

        static void LoadSeq()
        {
            _seq = new Dictionary<string, ValueTuple<int, string[]>>(StringComparer.OrdinalIgnoreCase);
            string path = System.IO.Path.Combine(RaceModels.AnimationsDir ?? "", "技能动作真表.tsv");
            if (!System.IO.File.Exists(path)) { Debug.Log("[技能动作] 没有 " + path + "（退回中午版）"); return; }
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                if (f.Length < 5) continue;
                int hold;
                // Rows whose hold field is not an integer are dropped.
                if (!int.TryParse(f[3], out hold)) continue;
                var names = f[4].Split('>');
                // Example: "X > — > Y" becomes X, null, Y, where the null slot marks a step that
                // plays nothing.
                for (int i = 0; i < names.Length; i++) { names[i] = names[i].Trim(); if (names[i].Length == 0 || names[i] == "—") names[i] = null; }
                _seq[f[0] + "|" + f[1] + "|" + f[2]] = new ValueTuple<int, string[]>(hold, names);
            }
            Debug.Log("[技能动作] 真表 " + _seq.Count + " 笔");
        }

        // 先找该武器的序列，没有再找武器 0 的。
        public static bool Sequence(string cls, int weaponIdx, int skillId, out string[] clips, out int hold)
        {
            clips = null; hold = -1;
            if (_seq == null) LoadSeq();
            string letter = Letter(skillId);
            if (letter.Length == 0 || cls == null) return false;
            ValueTuple<int, string[]> v;
            // Example: class C, weapon 3, letter S tries "C|3|S" first and then "C|0|S"; when this
            // returns false, clips stays null and hold stays -1.
            if (!_seq.TryGetValue(cls + "|" + weaponIdx.ToString() + "|" + letter, out v)
                && !_seq.TryGetValue(cls + "|0|" + letter, out v)) return false;
            clips = v.Item2; hold = v.Item1;
            return true;
        }

        public enum K
        {
            Shot,
            Weapon,
            NoTarget,
            Buff,
            Throw,
        }
        public static bool UseOriginal = true;

        // 技能字母归成几类施放方式；没登记的当 Shot。
        public static K Kind(int skillId)
        {
            // The "Mix" prefix matches in any case, but the switch compares exactly, so a letter
            // listed in only one case falls to Shot in the other.
            string L = Letter(skillId);
            if (L.Length == 0) return K.Shot;
            if (L.StartsWith("Mix", StringComparison.OrdinalIgnoreCase)) return K.Weapon;
            switch (L)
            {
                case "S": case "U": case "t": case "V": case "Y": case "Z": case "DD": case "DI": case "M":
                return K.Weapon;

                case "A": case "X": case "G": case "i": case "W": case "N": case "B": case "H2": case "D2":
                return SkillAnims.K.NoTarget;

                case "D": case "j":
                return SkillAnims.K.Buff;

                case "E": case "E2": case "H": case "L": case "K2":
                return SkillAnims.K.Throw;

                default: return SkillAnims.K.Shot;
            }
        }

        /// <summary>
        /// Loads the letter table on the first call; an unknown skill gives an empty string, never
        /// null.
        /// </summary>
        public static string Letter(int skillId)
        {
            if (_letter == null) Load();
            string l;
            return _letter.TryGetValue(skillId, out l) ? l : "";
        }
    }
}
