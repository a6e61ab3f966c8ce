/*
 * Checks that plugin startup logs the confirmed 0.1.9.x contract and not the version-limit
 * message, patches StationClaim.Release, and leaves the plugin enabled after 20 frames.
 */
using GalmeRex.Example;
using HarmonyLib;
using Solbero;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class PluginStartTests
    {
        [Fact]
        public void Solbero019StartConfirmsContractAndRunsFrames()
        {
            Assert.True(HostFixture.Logged("[COMPAT] Solbero 0.1.9.x contract confirmed (assembly 0.1.9.0)"));
            Assert.False(HostFixture.Logged("patches Solbero 0.1.9.x only"));
            Assert.True(Host.GalmeRex.enabled);
            // StationClaim.Release is the last Solbero member Awake patches.
            Assert.Contains(AccessTools.Method(typeof(StationClaim), "Release"), new Harmony(Plugin.Guid).GetPatchedMethods());
            // Twenty frames give any per-frame failure a chance to disable the plugin.
            Host.RunFrames(20);
            Assert.True(Host.GalmeRex.enabled);
        }
    }
}
