// Stand-in for the Jotunn mod library: its plug-in, the config synchronisation attributes and the
// ConfigFileWatcher that reloads a config file when it is saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";
    }
}

namespace Jotunn.Utils
{
    public enum AdminOnlyStrictness { IfOnServer = 0, Always = 1 }

    /// <summary>How the plug-in's admin-only settings are synchronised from the server.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) { EnforceAdminOnly = enforceAdminOnly; }
    }

    /// <summary>
    /// Watches a config file and reloads it after it is saved, at most once per reloadDelay ms; a
    /// save inside that time is reloaded when it ends, so the last save is never lost.
    /// </summary>
    public class ConfigFileWatcher
    {
        // Nothing else keeps a watcher alive, so they are rooted here.
        private static readonly List<ConfigFileWatcher> watchers = new List<ConfigFileWatcher>();

        private readonly ConfigFile configFile;
        private readonly long reloadDelay;
        private readonly FileSystemWatcher watcher;
        private readonly Timer timer;
        private DateTime lastReload = DateTime.MinValue;
        private bool pending;

        public event Action OnConfigFileReloaded;

        public ConfigFileWatcher(ConfigFile configFile, long reloadDelay = 1000)
        {
            this.configFile = configFile;
            this.reloadDelay = reloadDelay;
            string dir = Directory.GetParent(configFile.ConfigFilePath).FullName;
            timer = new Timer(_ => Reload());
            watcher = new FileSystemWatcher(dir, Path.GetFileName(configFile.ConfigFilePath));
            watcher.Changed += Changed;
            watcher.Created += Changed;
            watcher.Renamed += Changed;
            watcher.EnableRaisingEvents = true;
            lock (watchers) watchers.Add(this);
        }

        private void Changed(object sender, FileSystemEventArgs e)
        {
            lock (this)
            {
                if (pending || !File.Exists(configFile.ConfigFilePath)) return;
                pending = true;
                double wait = Math.Max(100, reloadDelay - (DateTime.UtcNow - lastReload).TotalMilliseconds);
                timer.Change((long)wait, Timeout.Infinite);
            }
        }

        private void Reload()
        {
            lock (this) { pending = false; lastReload = DateTime.UtcNow; }
            bool save = configFile.SaveOnConfigSet;
            try
            {
                configFile.SaveOnConfigSet = false;
                configFile.Reload();
                OnConfigFileReloaded?.Invoke();
            }
            catch (Exception e) { BepInEx.Logging.Logger.CreateLogSource("Jotunn").LogError("Config reload failed: " + e.Message); }
            finally { configFile.SaveOnConfigSet = save; }
        }
    }
}

/// <summary>Settings shown by the configuration manager; Jotunn syncs IsAdminOnly ones from the server.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
