using System;
using System.IO;
using UltraMisery.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltraMisery.Tests
{
    /// <summary>
    /// Starts the level-loader stand-in and the plug-in once, through the same host part as the
    /// start, and keeps what the start printed. Every test runs in this one collection.
    /// </summary>
    public sealed class PluginFixture
    {
        public PluginFixture()
        {
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                Host.Load<AngryLevelLoader.Plugin>();
                Plugin = Host.Load<UltraMisery.Plugin>();
            }
            finally
            {
                Console.SetOut(console);
            }
            StartLog = captured.ToString();
        }

        public UltraMisery.Plugin Plugin { get; private set; }
        public string StartLog { get; }

        /// <summary>
        /// Destroys the running plug-in (its OnDestroy runs), lets whileStopped act, then starts it
        /// again and keeps the new instance; the console output meanwhile is dropped.
        /// </summary>
        public void Restart(Action whileStopped = null)
        {
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Null);
            try
            {
                Host.Unload(Plugin);
                whileStopped?.Invoke();
                Plugin = Host.Load<UltraMisery.Plugin>();
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }

    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
        public const string Name = "plug-in";
    }
}
