namespace L2.State.Shortcuts;

/// <summary>快捷栏项类型。</summary>
public enum ShortcutType { None = 0, Item = 1, Skill = 2, Action = 3, Macro = 4, Recipe = 5, Bookmark = 6 }
