using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaNor.Tests
{
    /// <summary>
    /// The game as the host starts it, once per test run: Harmony patches are process-wide. The
    /// plug-ins are the ones beside the tests (ValsaNor and every stand-in), the config is fresh.
    /// </summary>
    public static class World
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "valsanor-tests", Guid.NewGuid().ToString("N"));
        private static bool started;

        public static void Start()
        {
            if (started) return;
            started = true;
            Paths.ConfigPath = ConfigDir;
            Host.Start(AppContext.BaseDirectory);
        }

        public static string[] Log() { lock (Host.LogLines) return Host.LogLines.ToArray(); }
        public static string Cfg() => File.ReadAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"));

        /// <summary>Log lines written while act runs.</summary>
        public static string[] LogDuring(Action act)
        {
            int before = Log().Length;
            act();
            return Log().Skip(before).ToArray();
        }

        /// <summary>Runs a console line as the user types it; returns what the console printed.</summary>
        public static string[] Type(string line)
        {
            var buffer = global::Console.instance.m_chatBuffer;
            int before = buffer.Count;
            Host.Run(line);
            return buffer.Skip(before).ToArray();
        }

        /// <summary>An item of this prefab and kind, put in the local player's inventory.</summary>
        public static ItemDrop.ItemData Give(string prefab, ItemDrop.ItemData.ItemType type, int stack = 1)
        {
            var item = KvistTests.Item(prefab, stack, maxStack: 10);
            item.m_shared.m_itemType = type;
            Player.m_localPlayer.GetInventory().AddItem(item);
            return item;
        }

        public static GameObject Spawn(string name, Vector3 at, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>Runs the host program to the end of its input; returns what it printed.</summary>
        public static string RunHost(string[] plugins, string cfg)
        {
            using var host = new HostRun(plugins, cfg);
            return host.Finish();
        }
    }

    /// <summary>
    /// The host program in its own process, with only the named plug-ins in its folder and the given
    /// config text, read as it prints.
    /// </summary>
    public sealed class HostRun : IDisposable
    {
        public readonly string ConfigFile;
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public HostRun(string[] plugins, string cfg, string args = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "valsanor-tests", Guid.NewGuid().ToString("N"));
            string pluginDir = Path.Combine(dir, "plugins"), configDir = Path.Combine(dir, "config");
            Directory.CreateDirectory(pluginDir);
            Directory.CreateDirectory(configDir);
            foreach (string name in plugins) File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(pluginDir, name));
            ConfigFile = Path.Combine(configDir, Plugin.Guid + ".cfg");
            File.WriteAllText(ConfigFile, cfg);
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" --plugins \"{pluginDir}\" --config \"{configDir}\" {args}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output { get { lock (lines) return string.Join("\n", lines); } }

        public bool WaitFor(string text, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text)) { if (clock.Elapsed.TotalSeconds > seconds) return false; System.Threading.Thread.Sleep(50); }
            return true;
        }

        public void Type(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

        public string Finish()
        {
            process.StandardInput.Close();
            process.WaitForExit();
            return Output;
        }

        public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
    }
}
