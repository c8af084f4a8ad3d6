namespace L2.State.Objects;

public sealed class PlayerObject : WorldObject
{
    public string Title = "";
    /// <summary>Name and title colours.</summary>
    public int NameColor = 0xFFFFFF;
    public int TitleColor = 0xFFFF77;
    public int Race, Sex, BaseClass, Level, HairStyle, HairColor, Face;
    public int Karma, PvpFlag;
    /// <summary>
    /// StoreOpen treats StoreType 1, 3, 5 and 8 as an open store and any other value as none.
    /// </summary>
    public int StoreType;
    public string StoreMsg = "";
    public readonly int[] PaperdollDisplay = new int[26];
    public bool Hero;
    public int WeaponEnchant;

    /// <summary>True while this character runs a private store.</summary>
    public bool StoreOpen => StoreType is 1 or 3 or 5 or 8;
}
