using System;
using System.Collections.Generic;

namespace L2.State.Recipe
{
    /// <summary>
    /// 配方书 + 制作。
    /// <para>服务端：RecipeBookItemList + RecipeItemMakeInfo。</para>
    /// </summary>
    public sealed class RecipeState
    {
        /// <summary>配方书是否摊开（服务端发了 RecipeBookItemList 就是开着）。</summary>
        public bool Open;
        /// <summary>
        /// True when the last book list or make-info packet had 0 in its type field.
        /// </summary>
        public bool Dwarven;

        /// <summary>配方书里记着的配方 id（顺序就是客户端下拉的序号）。</summary>
        public readonly List<int> Book = new();

        /// <summary>
        /// Both the book list and the make-info packet overwrite this.
        /// </summary>
        public int MaxMp;

        /// <summary>当前查看的配方 id（0 = 没在看详情）。</summary>
        public int Current;
        /// <summary>
        /// Only the make-info packet sets this.
        /// </summary>
        public int CurMp;

        /// <summary>点了 制造 之后 = true，收到 RecipeItemMakeInfo 时清掉。供 UI 画进度条。</summary>
        public bool Waiting;
        /// <summary>最近一次制造的结果：0 成功 / 1 失败 / -1 还没做过。</summary>
        public int LastResult = -1;

        /// <summary>状态变了（RecipeBookItemList / RecipeItemMakeInfo）──UI 据此刷新。</summary>
        public event Action Changed;

        internal void Raise() => Changed?.Invoke();

        /// <summary>配方书从关着变成开着时发一次。</summary>
        public event Action Opened;
        internal void RaiseOpened() => Opened?.Invoke();
    }
}
