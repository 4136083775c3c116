using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>The mod's log. Debug lines are written only while the given check says so; it is asked
    /// on every call, so turning it on or off takes effect at once.</summary>
    internal static class Log
    {
        private static ManualLogSource _source;
        private static Func<bool> _debug;

        public static void Init(ManualLogSource source, Func<bool> debug)
        {
            _source = source;
            _debug = debug;
        }

        public static void Info(string message) => _source?.LogInfo(message);
        public static void Warning(string message) => _source?.LogWarning(message);
        public static void Error(string message) => _source?.LogError(message);

        public static void Debug(string message)
        {
            if (_source != null && _debug != null && _debug()) _source.LogDebug(message);
        }
    }
}
