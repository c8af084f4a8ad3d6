namespace L2.Net.Login
{
    /// <summary>One game server of the login server's list (message 0x03).</summary>
    public class ServerEntry
    {
        public int Id { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public bool Online { get; set; }
        public int CurrentPlayers { get; set; }
        public int MaxPlayers { get; set; }

        public override string ToString() =>
            $"#{Id} {Ip}:{Port} {(Online ? "online" : "offline")} {CurrentPlayers}/{MaxPlayers}";
    }
}
