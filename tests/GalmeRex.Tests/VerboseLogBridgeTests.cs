/*
 * Checks that verbose settler-sync summary lines are written only while Solbero's debug log or
 * GalmeRex diagnostics is enabled. It counts "[SYNC][SUMMARY]" lines while running host frames.
 */
using BepInEx.Configuration;
using GalmeRex.Example;
using Solbero;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class VerboseLogBridgeTests
    {
        /// <summary>Runs frames until a new verbose sync summary is written (or 15 s pass).</summary>
        private static bool NextSummary(int frames = 150)
        {
            int before = PeerScope.Count("[SYNC][SUMMARY]");
            // Steps one frame at a time and stops early as soon as the count rises.
            for (int i = 0; i < frames && PeerScope.Count("[SYNC][SUMMARY]") == before; i++) Host.RunFrames(1);
            return PeerScope.Count("[SYNC][SUMMARY]") > before;
        }

        [Fact]
        public void VerboseLinesAreWrittenOnlyWithSolberoDebugLogOrGalmeRexDiagnostics()
        {
            ConfigEntry<float> every = PeerScope.Config("Settler Sync Diagnostics", "SummarySeconds", 10f);
            ConfigEntry<bool> diag = PeerScope.Config("Diagnostics", "Enabled", false);
            try
            {
                // A 1 s summary interval lets each check finish within a few frames.
                every.Value = 1f;
                InnConfig.DebugLog.Value = true;
                Assert.True(NextSummary());
                InnConfig.DebugLog.Value = false;
                // 25 frames with both flags off must pass without any summary.
                Assert.False(NextSummary(25));
                diag.Value = true;
                Assert.True(NextSummary(12));
            }
            finally
            {
                // Restores the defaults so other tests in the Host collection see the normal
                // settings.
                every.Value = 10f;
                diag.Value = false;
                InnConfig.DebugLog.Value = false;
            }
        }
    }
}
