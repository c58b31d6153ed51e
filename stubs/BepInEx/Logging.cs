// Stand-in for the BepInEx mod loader's logging, written from the plug-in's calls: log sources
// whose lines go to every listener; the console listener prints them.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public partial interface ILogSource { string SourceName { get; } }

    public partial class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static partial class Logger
    {
        /// <summary>Every line logged; a host or a test may subscribe.</summary>
        public static event EventHandler<LogEventArgs> LogEvent;
        /// <summary>Whether lines are printed to the console as well.</summary>
        public static bool Console = true;
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string name)
        {
            ManualLogSource source = new ManualLogSource(name);
            Sources.Add(source);
            return source;
        }

        internal static void Write(LogEventArgs line)
        {
            if (Console) System.Console.WriteLine(line);
            LogEvent?.Invoke(line.Source, line);
        }
    }
}
