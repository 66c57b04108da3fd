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

        public static GameObject Spawn(string name, Vector3 at, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Runs the host program in its own process, with only the named plug-ins in its folder and
        /// the given config text; returns what it printed.
        /// </summary>
        public static string RunHost(string[] plugins, string cfg, string input = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "valsanor-tests", Guid.NewGuid().ToString("N"));
            string pluginDir = Path.Combine(dir, "plugins"), configDir = Path.Combine(dir, "config");
            Directory.CreateDirectory(pluginDir);
            Directory.CreateDirectory(configDir);
            foreach (string name in plugins) File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(pluginDir, name));
            File.WriteAllText(Path.Combine(configDir, Plugin.Guid + ".cfg"), cfg);
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" --plugins \"{pluginDir}\" --config \"{configDir}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
