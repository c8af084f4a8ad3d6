/*
 * Records the player's own new target and its color in TargetState, which then fires Changed.
 */
namespace L2.State.Target;

using L2.Net.Wire;

/// <summary>My target was selected.</summary>
internal static class MyTargetSelected
{
    public static void Handle(PacketReader r, GameSession s)
    {
        var id = r.ReadD();
        var color = r.ReadH();
        r.ReadD();
        s.Target.Set(id, color);
    }
}
