// Stand-in for BepInEx's BepInEx.Logging.Logger: the registered log sources, and the listeners that every
// message of those sources reaches.
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Logging
{
    public static class Logger
    {
        private static ManualLogSource internalSource;

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += Dispatch;
            Sources.Add(source);
            return source;
        }

        // BepInEx's own messages (e.g. a mod's SettingChanged handler that threw).
        internal static void Log(LogLevel level, object data) => (internalSource ??= CreateLogSource("BepInEx")).Log(level, data);

        private static void Dispatch(object sender, LogEventArgs args)
        {
            foreach (ILogListener listener in Listeners.ToArray())
                listener.LogEvent(sender, args);
        }
    }
}
