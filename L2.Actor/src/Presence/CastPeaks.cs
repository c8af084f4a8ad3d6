/*
 * Maps animation clip names to a time in seconds, looked up through Of; the class keeps one fixed
 * table and no other state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace L2.Actor.Presence
{
    /// <summary>动画里施法动作发生之前的时长（秒）</summary>
    public static class CastPeaks
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "castshort_fdarkelf" finds the same entry as
        /// "CastShort_FDarkElf". The table is filled once by the static initializer and only read
        /// afterwards, by Of.
        /// </summary>
        static readonly Dictionary<string, float> _peaks = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
                                                        {"CastShort_FDarkElf",      0.24f},
            {"CastMid_FDarkElf",        0.85f},
            {"CastLong_FDarkElf",       3.13f},
            {"CastShort_FDwarf",        0.78f},
            {"CastMid_FDwarf",          1.80f},
            {"CastLong_FDwarf",         3.80f},
            {"CastShort_FElf",          0.24f},
            {"CastMid_FElf",            1.80f},
            {"CastLong_FElf",           1.61f},
            {"CastShort_FFighter",      0.62f},
            {"CastMid_FFighter",        1.44f},
            {"CastLong_FFighter",       3.42f},
            {"CastShort_FKamael",       0.58f},
            {"CastMid_FKamael",         0.85f},
            {"CastLong_FKamael",        3.13f},
            {"CastShort_FMagic",        0.60f},
            {"CastShort_FOrc",          0.78f},
            {"CastMid_FOrc",            2.30f},
            {"CastLong_FOrc",           2.94f},
            {"CastShort_FShaman",       0.38f},
            {"CastMid_FShaman",         1.03f},
            {"CastLong_FShaman",        0.95f},
            {"CastShort_MDarkElf",      0.70f},
            {"CastMid_MDarkElf",        1.62f},
            {"CastLong_MDarkElf",       3.32f},
            {"CastShort_MDwarf",        0.78f},
            {"CastMid_MDwarf",          1.80f},
            {"CastLong_MDwarf",         3.80f},
            {"CastShort_MElf",          0.34f},
            {"CastMid_MElf",            1.48f},
            {"CastLong_MElf",           0.95f},
            {"CastShort_MFighter",      0.34f},
            {"CastMid_MFighter",        1.53f},
            {"CastLong_MFighter",       3.32f},
            {"CastShort_MMagic",        0.74f},
            {"CastMid_MMagic",          1.75f},
            {"CastLong_MMagic",         3.77f},
            {"CastShort_MOrc",          0.48f},
            {"CastMid_MOrc",            0.76f},
            {"CastLong_MOrc",           2.09f},
            {"CastShort_MShaman",       0.44f},
            {"CastMid_MShaman",         0.83f},
        };
        /// <summary>
        /// Returns -1 for a null name or for a clip not in the table, so callers can tell "no
        /// entry" from a real time; every stored value is positive. For example, Of("CastMid_FOrc")
        /// gives 2.30 and Of(null) gives -1 without touching the dictionary.
        /// </summary>
        public static float Of(string clip) => clip != null && _peaks.TryGetValue(clip, out var v) ? v : -1f;
    }
}
