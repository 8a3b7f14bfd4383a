// Stand-in of the add-on's web service from a console: pairing, the bridge WebSocket, config and
// edits (StandInServer). Prints every frame it receives and reads typed commands.
namespace BridgeServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 8443;
        string minVersion = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--min-addon-version") minVersion = args[i + 1];
        }
        using var server = new StandInServer();
        server.Received += text => Console.WriteLine("<< " + text);
        server.Start(port, minVersion);
        Console.WriteLine("Listening on " + server.BaseUrl);
        Console.WriteLine("Commands: code [account] | send <json> | resync | revoke | quit");
        string line;
        while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
        {
            string[] words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                if (words[0] == "code") Console.WriteLine("code " + server.IssueCode(rest) + " for " + (rest.Length > 0 ? rest : StandInServer.DefaultAccount));
                else if (words[0] == "send") Console.WriteLine("sent to " + server.Send(rest) + " socket(s)");
                else if (words[0] == "resync") Console.WriteLine("sent to " + server.Resync() + " socket(s)");
                else if (words[0] == "revoke") server.Revoke();
            }
            catch (ArgumentException e) { Console.WriteLine("not sent: " + e.Message); }
        }
        // Stdin ended without quit: serve until the process is stopped.
        if (line == null) Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
