// Stand-in for the game's executable (the host program): starts the engine stand-in, runs the
// chainloader over the plug-ins beside it, builds a small world with a local player, prints the
// log, then runs F1-console lines from standard input, one frame per line.
//   dotnet run --project stubs/Game [-- -nographics] [--plugins <folder>] [--config <folder>]
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>Every log line so far.</summary>
    public static readonly List<string> LogLines = new List<string>();
    /// <summary>Called with each log line and each console line as it is written.</summary>
    public static Action<string> Echo;
    private static int shown;

    /// <summary>Loads the plug-ins of pluginFolder and builds the world the fixes act on.</summary>
    public static void Start(string pluginFolder)
    {
        BepInEx.Logging.Logger.Listeners += (level, line) =>
        {
            lock (LogLines) LogLines.Add(line);
            Echo?.Invoke(line);
        };
        Chainloader.Start(pluginFolder);

        var net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();
        var workbench = new GameObject("piece_workbench");
        workbench.transform.SetParent(Engine.PrefabRoot.transform, false);
        workbench.AddComponent<ZNetView>();
        workbench.AddComponent<Piece>().m_name = "$piece_workbench";
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var scene = net.AddComponent<ZNetScene>();
        scene.AddPrefab(workbench);
        var main = new GameObject("_GameMain");
        main.AddComponent<ObjectDB>();
        main.AddComponent<MonoUpdaters>();
        main.AddComponent<RandEventSystem>();
        main.AddComponent<Game>();
        var gui = new GameObject("_GameGui");
        gui.AddComponent<Console>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<MessageHud>();
        Engine.Frame();
    }

    /// <summary>Runs one console line, then one frame, and echoes what the console printed.</summary>
    public static void Run(string line)
    {
        global::Console.instance.TryRunCommand(line);
        Engine.Frame();
        var buffer = global::Console.instance.m_chatBuffer;
        for (; shown < buffer.Count; shown++) Echo?.Invoke(buffer[shown]);
    }

    public static int Main(string[] args)
    {
        string plugins = AppContext.BaseDirectory;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--plugins") plugins = Path.GetFullPath(args[i + 1]);
            if (args[i] == "--config") Paths.ConfigPath = Path.GetFullPath(args[i + 1]);
        }
        Directory.CreateDirectory(Paths.ConfigPath);
        var logFile = new StreamWriter(Path.Combine(Paths.ConfigPath, "..", "LogOutput.log")) { AutoFlush = true };
        Echo = text => { System.Console.WriteLine(text); logFile.WriteLine(text); };
        Start(plugins);
        System.Console.WriteLine("Type console commands (e.g. help); end of input quits.");
        string line;
        while ((line = System.Console.ReadLine()) != null) Run(line);
        return 0;
    }
}
