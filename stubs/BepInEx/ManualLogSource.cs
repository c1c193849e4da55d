// Stand-in for the BepInEx log source: prints "[Level:Source] message" to the console and keeps
// every line for the driver to read.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Driver: every line logged by any source in this process, in order.</summary>
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (Lines)
                Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
