namespace L2.State.Objects;

/// <summary>Common world object.</summary>
public class WorldObject
{
    public int ObjectId;
    public ObjectKind Kind;
    public string Name = "";
    public int X, Y, Z, Heading;
    public int DestX, DestY, DestZ;
    public bool Moving;
    public bool Running = true;
    public int RunSpeed = 120;
    public int WalkSpeed = 80;
    public float CollisionRadius = 8f;
    public float CollisionHeight = 23f;
    public int CastSpd = 333;
    public float AtkMul = 1f;
    /// <summary>
    /// Speed follows Running, so a ChangeMoveType flip changes the speed used without touching
    /// either stored value.
    /// </summary>
    public int Speed => Running ? RunSpeed : WalkSpeed;
    public int CurHp, MaxHp, CurMp, MaxMp;

    /// <summary>The selected target.</summary>
    public int TargetId;

    /// <summary>Serial of the last movement landing here.</summary>
    public int MoveSeq;
    /// <summary>
    /// LastMoveKind names the packet that last bumped MoveSeq; together they let a reader tell one
    /// update from the next.
    /// </summary>
    public string LastMoveKind = "";
    public int StopDistance;    // MoveToPawn: stand this far off it
    public bool InCombat;
    public bool IsDead, Sitting, FakeDeath;

    public override string ToString() => $"{Kind} {ObjectId} {Name} @({X},{Y},{Z})";
}
