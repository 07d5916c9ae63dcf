// Stand-in for BepInEx's BepInEx.Logging.LogEventArgs: one logged message (its data, level and source).
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Lacks BepInEx's ToString override showing level, source and data.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
    }
}
