using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GalmeRex.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalmeRex.Tests
{
    /// <summary>The one start of the plug-in per run, as the example host does it. Every log
    /// line written since is kept in Lines.</summary>
    public sealed class HostFixture : IDisposable
    {
        public static readonly List<string> Lines = new List<string>();

        public HostFixture()
        {
            ManualLogSource.LineWritten += (level, source, text) => { lock (Lines) Lines.Add("[" + level + ":" + source + "] " + text); };
            string config = Path.Combine(Path.GetTempPath(), "galmerex-tests-" + Guid.NewGuid().ToString("N"));
            Host.Start(config);
            Host.RunFrames(3);
        }

        public static bool Logged(string fragment)
        {
            lock (Lines) return Lines.Any(l => l.Contains(fragment));
        }

        public void Dispose() { Host.Stop(); }
    }

    [CollectionDefinition("Host", DisableParallelization = true)]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
