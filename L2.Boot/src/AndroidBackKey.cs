using UnityEngine;

namespace L2.Boot
{
    /// <summary>
    /// 安卓的返回键：系统把它当成 Escape 送进来，所以在安卓上 Escape 不拿来做别的事。
    /// </summary>
    public static class AndroidBackKey
    {
        /// <summary>正在安卓上跑时为真。</summary>
        public static bool OnAndroid => Application.platform == RuntimePlatform.Android;
    }
}
