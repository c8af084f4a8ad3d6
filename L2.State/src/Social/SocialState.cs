namespace L2.State.Social;

/// <summary>
/// Only raises events. Nothing about who played what is stored.
/// </summary>
public sealed class SocialState
{
    /// <summary>(objectId, socialId) — кто-то показал социальное действие.</summary>
    public event Action<int, int>? Played;

    internal void RaisePlayed(int id, int social) => Played?.Invoke(id, social);
}
