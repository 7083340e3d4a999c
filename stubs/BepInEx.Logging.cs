// Stand-in for the BepInEx mod loader's logging (BepInEx.Logging): log sources that print each line with its level and source.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        internal ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
    }

    public static class Logger
    {
        /// <summary>Host side: every line written, so a run or test can read what was logged.</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Host side: set for a joined peer, so its lines tell themselves apart.</summary>
        public static string Peer = "";

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string level, string source, object data)
        {
            string line = Peer + "[" + level.PadRight(7) + ":" + source.PadLeft(10) + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
