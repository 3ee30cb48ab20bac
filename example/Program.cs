// The host's part, and no more: builds the stand-in engine and game, loads the plug-in the way
// BepInEx does, starts a game with a local player, runs frames, and hands each line typed on
// standard input to the game's console. At the end of input it saves and shuts down.
//
//   dotnet run --project example -- [config folder] [--host PORT | --connect 127.0.0.1:PORT | --dedicated PORT]
//                                   [--world FILE]
//
// --world reads what stands where from a small text file into the world (GameHost.LoadWorld); a
// client takes only the prefabs and items it names, as the server's world is the server's.
// --host serves the world to other processes on 127.0.0.1:PORT with a local player; --dedicated
// does the same with none; --connect joins such a server as a client with a local player. With
// any of them the frames go on while input waits, so the other end's calls are answered.
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        string configRoot = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Directory.GetCurrentDirectory();
        int flag = System.Array.FindIndex(args, a => a.StartsWith("--") && a != "--world");
        int world = System.Array.IndexOf(args, "--world");
        string mode = flag >= 0 ? args[flag] : null;
        string where = flag >= 0 && flag + 1 < args.Length ? args[flag + 1] : "";
        BepInEx.Bootstrap.Chainloader.LoadPlugins(configRoot, typeof(TheGreatestMap.TheGreatestMapMod).Assembly);

        if (mode == "--connect")
        {
            string[] hostPort = where.Split(':');
            GameHost.Connect(hostPort[0], int.Parse(hostPort[1]));
        }
        else
        {
            GameHost.StartGame("World", true);
            if (mode == "--host" || mode == "--dedicated") GameHost.Host(int.Parse(where), mode == "--dedicated");
        }
        if (world >= 0) GameHost.LoadWorld(args[world + 1]);
        EngineHost.Frame();
        if (mode != "--dedicated") GameHost.SpawnPlayer("Player", Vector3.zero);
        for (int i = 0; i < 10; i++) EngineHost.Frame();

        BlockingCollection<string> input = new BlockingCollection<string>();
        new Thread(() =>
        {
            string read;
            while ((read = System.Console.In.ReadLine()) != null) input.Add(read);
            input.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!input.IsCompleted)
        {
            if (!input.TryTake(out string line, mode != null ? 20 : Timeout.Infinite))
            {
                if (mode != null) EngineHost.Frame();
                continue;
            }
            if (line.Trim().Length == 0) continue;
            System.Console.Out.WriteLine("> " + line);
            Console.instance.TryRunCommand(line);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
        }

        GameHost.Save();
        GameHost.Shutdown();
        EngineHost.Frame();
        return 0;
    }
}
