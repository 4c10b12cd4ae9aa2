// Stand-in for BepInEx.Logging: log sources writing BepInEx's "[Level  :    Source] text" lines to UnityEngine.Engine.Log and the console.
using System;
using UnityEngine;

namespace BepInEx.Logging
{
    /// <summary>
    /// Lacks BepInEx's None, Fatal and All levels, so LogFatal is unavailable here.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            lock (Engine.Log) Engine.Report("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
