namespace L2.State.Chat;

/// <summary>
/// SystemMessage 参数类型。
/// 服务器 SystemMessage.addXxx 写入 — 客户端须按 id+类型决定读法。
/// </summary>
public enum SmParamType
{
    /// <summary>
    /// These values are matched against type ids read from server messages, so never renumber them.
    /// </summary>
    Text = 0,
    Int = 1,
    NpcName = 2,
    ItemName = 3,
    SkillName = 4,
    CastleName = 5,
    Long = 6,
    ZoneName = 7,
    ItemName2 = 8,
    ElementName = 9,
    InstanceName = 10,
    DoorName = 11,
    PlayerName = 12,
    SystemString = 13,
}
