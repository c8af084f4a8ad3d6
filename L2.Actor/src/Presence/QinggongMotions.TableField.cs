using System.Collections.Generic;
using L2.Actor.Core;
using L2.Data.Core;
using L2.State.Core;
#if UNITY_EDITOR
using UnityEditor;
using Anim;
using Runtime.Section;
#endif
using UnityEngine;

namespace L2.Actor.Presence
{
    public static partial class QinggongMotions
    {
        private static Dictionary<string, QinggongMotion> _all = new Dictionary<string, QinggongMotion>();
    }
}
