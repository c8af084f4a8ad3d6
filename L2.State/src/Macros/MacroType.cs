/*
 * Numeric codes for macro command kinds, from None at zero to Delay at six.
 */
namespace L2.State.Macros;

/// <summary>宏指令类型。</summary>
public enum MacroType
{
    None = 0, Skill = 1, Action = 2, Text = 3, Shortcut = 4, Item = 5, Delay = 6
}
