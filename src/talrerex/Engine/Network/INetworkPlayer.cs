namespace talrerex.Engine.Network
{
    /// <summary>
    /// Marks a player that a local gamer drives (LocalNetworkPlayer); nothing is called through it.
    /// </summary>
    public interface INetworkPlayer
    {
    }
}
