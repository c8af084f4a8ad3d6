namespace L2.Boot
{
    /// <summary>
    /// L2.Boot：启动层——拼起一个能跑的客户端，也是 Unity 生命周期的入口。
    /// </summary>
    public static class LayerInfo
    {
        /// <summary>
        /// A const, so its value is copied into every assembly that reads it.
        /// </summary>
        public const string Name = "启动层";
    }
}
