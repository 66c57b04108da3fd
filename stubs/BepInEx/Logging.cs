// Stand-in for BepInEx logging: named log sources whose lines go to every listener (the host prints
// them, tests read them).
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        /// <summary>Called with every line, formatted as BepInEx writes LogOutput.log.</summary>
        public static event Action<LogLevel, string> Listeners;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data) =>
            Listeners?.Invoke(level, $"[{level,-7}:{source,10}] {data}");
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
