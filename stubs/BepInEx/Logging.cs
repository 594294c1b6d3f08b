// Stand-in for BepInEx's logging: only what Cartografo calls.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged by any source, in order, for the host to read.</summary>
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines)
            {
                Lines.Add(line);
                System.Console.Out.WriteLine(line);
            }
        }
    }
}
