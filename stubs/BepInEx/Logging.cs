// Stand-in for the BepInEx mod loader (BepInEx.Logging namespace): written from the plug-in's calls; not BepInEx's code.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}: {SourceName}] {data}");

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}
