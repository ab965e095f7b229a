// A plain stand-in of the game's server, which is not in this code and is not rebuilt here. It is
// NOT the world simulation: it answers the hello (world 1, key login on), admits a connect whose
// versioned key carries this build's protocol, takes any login proof, answers the character roster
// of the login key the proof names, welcomes the played character, moves each player by the shared
// motion rules on the zone's colliders and sends every player a snapshot.
//
//   dotnet run --project stubs/GameServer -- --port=9050 --key= --zone=data/zones/pilot.json
using Calrivan.Protocol;

namespace Calrivan.GameServer;

public static class Program
{
    public static int Main(string[] args)
    {
        // The client's own defaults: 127.0.0.1:9050, an empty key, the zone found from here upward.
        int port = ServerPort;
        string key = "", zone = "";
        foreach (var arg in args)
        {
            if (arg.StartsWith("--port=", StringComparison.Ordinal)) port = int.Parse(arg[7..], System.Globalization.CultureInfo.InvariantCulture);
            else if (arg.StartsWith("--key=", StringComparison.Ordinal)) key = arg[6..];
            else if (arg.StartsWith("--zone=", StringComparison.Ordinal)) zone = arg[7..];
            else
            {
                Console.Error.WriteLine($"unknown argument {arg}; use --port=, --key=, --zone=");
                return 2;
            }
        }
        var path = ZoneFile.Find(zone, Environment.CurrentDirectory, AppContext.BaseDirectory);
        if (path == null)
        {
            Console.Error.WriteLine($"no zone file ({ZoneFile.DefaultPath}); give one with --zone=");
            return 1;
        }
        var data = ZoneFile.Load(path).Zone;
        using var server = new StandInServer(key, data);
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        int bound = server.Start(port);
        Console.WriteLine($"stand-in game server on 127.0.0.1:{bound}, world {StandInServer.World}, key '{key}', protocol {BuildInfo.Protocol}, " +
            $"zone {path} (hash {data.Hash():x8}); Ctrl+C stops it");
        server.Run(stop.Token);
        return 0;
    }

    /// <summary>The port the client connects to when its launch gives none.</summary>
    public const int ServerPort = 9050;
}
