// Stand-in for BepInEx 5's logging: "[Level  :    Source] message" lines to the console and BepInEx/LogOutput.log.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    /// <summary>
    /// Fatal, Debug, None and All are absent here, unlike BepInEx's LogLevel.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    public class ManualLogSource
    {
        static readonly object gate = new object();
        static StreamWriter disk;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        internal static void OpenDisk(string path)
        {
            lock (gate) disk = new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (gate)
            {
                Console.WriteLine(line);
                disk?.WriteLine(line);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
