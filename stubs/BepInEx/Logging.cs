// Stand-in for BepInEx.Logging (BepInEx.dll): log sources, listeners and levels; the console listener writes to standard output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            if (Logger.Sources.Contains(this)) Logger.Dispatch(this, args);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        private static ManualLogSource own;
        internal static void Log(LogLevel level, object data) => (own ??= CreateLogSource("BepInEx")).Log(level, data);

        // Unity's own log lines reach the listeners as the source "Unity Log", as under BepInEx; the engine already prints them.
        private static ManualLogSource unity;
        internal static void ListenToUnity()
        {
            if (unity != null) return;
            unity = new ManualLogSource("Unity Log");
            UnityEngine.Application.logMessageReceived += (text, stack, type) =>
            {
                var level = type == UnityEngine.LogType.Log ? LogLevel.Info : type == UnityEngine.LogType.Warning ? LogLevel.Warning : LogLevel.Error;
                Dispatch(unity, new LogEventArgs(text, level, unity), skipConsole: true);
            };
        }

        internal static void Dispatch(object sender, LogEventArgs args, bool skipConsole = false)
        {
            ILogListener[] all;
            lock (Listeners) { all = new List<ILogListener>(Listeners).ToArray(); }
            foreach (var listener in all)
            {
                if (skipConsole && listener is ConsoleLogListener) continue;
                try { listener.LogEvent(sender, args); }
                catch (Exception e) { Console.Error.WriteLine("Log listener failed: " + e.Message); }
            }
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// This stub never reads the console level setting from BepInEx.cfg, as BepInEx does; its
        /// filter is a plain property that starts at All, so every level prints.
        /// </summary>
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.All;
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == LogLevel.None) return;
            lock (Console.Out) Console.Out.WriteLine(eventArgs.ToString());
        }
        public void Dispose() { }
    }
}
