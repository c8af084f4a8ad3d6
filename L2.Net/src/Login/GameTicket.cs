namespace L2.Net.Login
{
    /// <summary>
    /// What SelectServerAsync hands to GameClient.ConnectAsync: the chosen server and what the game
    /// server needs to admit the account (the account name and the key from message 0x05).
    /// </summary>
    public class GameTicket
    {
        public ServerEntry Server { get; }
        public string Account { get; }
        public int Key { get; }

        public GameTicket(ServerEntry server, string account, int key)
        {
            Server = server;
            Account = account;
            Key = key;
        }
    }
}
