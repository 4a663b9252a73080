using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImmersiveTrader.Tests
{
    /// <summary>Starts the plug-in once, as host/ does, in a fresh run folder; runs console lines and returns what they print.</summary>
    public sealed class GameFixture
    {
        public static readonly GameFixture Game = new GameFixture();
        public readonly string RunDir;
        /// <summary>Every line the log received since the start.</summary>
        public readonly List<string> Log = new List<string>();

        private GameFixture()
        {
            RunDir = Path.Combine(Path.GetTempPath(), "it-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(RunDir);
            Environment.SetEnvironmentVariable("IT_RUN_DIR", RunDir);
            BepInEx.Logging.Logger.Listeners.Add(new Listener(Log));
            GameHost.Start();
        }

        /// <summary>Runs one console line and gives back the lines the console printed for it.</summary>
        public List<string> Run(string line)
        {
            var console = global::Console.instance;
            int before = console.m_chatBuffer.Count;
            GameHost.Run(line);
            return console.m_chatBuffer.GetRange(before, console.m_chatBuffer.Count - before);
        }
    }

    internal sealed class Listener : BepInEx.Logging.ILogListener
    {
        private readonly List<string> lines;
        internal Listener(List<string> lines) { this.lines = lines; }
        public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e) { lock (lines) lines.Add(Convert.ToString(e.Data)); }
        public void Dispose() { }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection { }
}
