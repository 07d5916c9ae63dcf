// Stand-in for BepInEx's BepInEx.Logging.ManualLogSource: a named source that raises LogEvent for each message.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx's class, this one lacks LogFatal, LogMessage and Dispose.
    /// </summary>
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
