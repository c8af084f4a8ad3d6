// Stand-in for the game's login and game server: the console shell. Arguments: login port
// (default 2106), game port (default 7777), data file (default data.json next to the program).
// Each line typed (or piped) on standard input is a command (help lists them); the end of the
// input does not stop the server, Ctrl+C does.
namespace L2.GameServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int loginPort = args.Length > 0 ? int.Parse(args[0]) : 2106;
        int gamePort = args.Length > 1 ? int.Parse(args[1]) : 7777;
        string path = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "data.json");

        var log = new object();
        void Print(string m) { lock (log) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + m); }

        var server = new StandInServer(ServerData.Load(path), Print);
        server.Start(loginPort, gamePort);
        Print("stand-in login and game server; data " + path + "; type help for the commands");

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        var input = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string said = server.Command(line);
                if (said != "") Print(said);
            }
            Print("end of input; still serving (Ctrl+C stops)");
        }) { IsBackground = true };
        input.Start();

        stop.Wait();
        server.Stop();
        Print("stopped");
        return 0;
    }
}
