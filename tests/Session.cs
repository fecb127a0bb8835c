using System;
using System.IO;
using LockedCargo.Example;
using Xunit;

// Harmony's patches and the game's statics are process-wide: one collection, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LockedCargo.Tests
{
    /// <summary>
    /// The example's world with the plug-ins loaded as the start loads them, and what it prints.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private readonly StringWriter m_out = new StringWriter();
        private readonly TextWriter m_console = Console.Out;

        public Session(params string[] commands)
        {
            Console.SetOut(m_out);
            World = new World();
            Run(commands);
        }

        public World World { get; }
        public Ship Ship => World.Ship;
        public string Output => m_out.ToString();

        // What these commands print.
        public string Run(params string[] commands)
        {
            int start = m_out.GetStringBuilder().Length;
            foreach (string command in commands) World.Run(command);
            return m_out.ToString().Substring(start);
        }

        public void Dispose()
        {
            World.Dispose();
            Console.SetOut(m_console);
        }

        // Each text stands in the output after the one before it.
        public static void InOrder(string output, params string[] texts)
        {
            int at = 0;
            foreach (string text in texts)
            {
                int found = output.IndexOf(text, at, StringComparison.Ordinal);
                Assert.True(found >= 0, $"'{text}' not found in order in:\n{output}");
                at = found + text.Length;
            }
        }

        public static int Count(string output, string text) => output.Split(text).Length - 1;
    }
}
