// Stand-in for the Unity engine: Debug (log lines to standard output).
using System;

namespace UnityEngine
{
    /// <summary>Writes one line per message to standard output; safe from any thread.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("WARNING: ", message);
        public static void LogError(object message) => Write("ERROR: ", message);
        public static void LogError(object message, Object context) => Write("ERROR: ", message);
        public static void LogException(Exception exception) => Write("EXCEPTION: ", exception);

        // Console.Out is synchronized, so lines from several threads never interleave.
        static void Write(string prefix, object message) => Console.Out.WriteLine(prefix + (message ?? "Null"));
    }
}
