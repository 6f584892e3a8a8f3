// Stand-in for the game server: the console start (--port, default 15888; --config PATH).
// Each line typed on the console is pushed to every game socket as a maintenance notice.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>Runs the stand-in server until the process ends.</summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            int port = 15888; string config = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--config") config = args[i + 1];
            }
            await using var server = await StandInServer.StartAsync(port, config);
            Console.WriteLine("GameServer stand-in listening on " + server.HttpBase + " (game socket /ws); type a line to push a maintenance notice.");
            string line;
            while ((line = await Task.Run(Console.ReadLine)) != null)
            {
                server.BroadcastMaintenance(line);
                Console.WriteLine("maintenance pushed to " + server.SocketCount + " socket(s)");
            }
            await Task.Delay(Timeout.Infinite);
        }
    }
}
