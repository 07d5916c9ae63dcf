// Stand-in for BepInEx's BepInEx.Logging.ILogSource and ILogListener: where messages come from and where they go.
using System;

namespace BepInEx.Logging
{
    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}
