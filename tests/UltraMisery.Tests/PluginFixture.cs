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

        public UltraMisery.Plugin Plugin { get; }
        public string StartLog { get; }
    }

    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
        public const string Name = "plug-in";
    }
}
