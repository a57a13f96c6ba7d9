// Stand-in for BepInEx.Logging (the open plug-in loader's logging API): log levels, named log
// sources and a static hub that hands every line to its listeners and to a static event.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() { return "[" + Level + ":" + (Source != null ? Source.SourceName : "?") + "] " + Data; }
    }

    /// <summary>A named source; each line goes to Logger.Listeners and Logger.LogEvent.</summary>
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Dispatch(this, args);
        }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    /// <summary>Prints each line to the console, filtered by level.</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        public LogLevel Filter { get; set; } = LogLevel.All;
        public void LogEvent(object sender, LogEventArgs e) { if ((e.Level & Filter) != 0) Console.WriteLine(e.ToString()); }
    }

    public static class Logger
    {
        /// <summary>Where lines go; starts with a console printer. Clear it to silence the console.</summary>
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();
        /// <summary>Raised for every line of every source (easy capture for a loader or test).</summary>
        public static event EventHandler<LogEventArgs> LogEvent;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            lock (Sources) Sources.Add(s);
            return s;
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] ls;
            lock (Listeners) ls = Listeners.ToArray();
            foreach (var l in ls) l.LogEvent(sender, args);
            LogEvent?.Invoke(sender, args);
        }
    }
}
