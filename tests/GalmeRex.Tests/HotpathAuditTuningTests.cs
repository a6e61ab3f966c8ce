using System.Reflection;
using GalmeRex.Example;
using HarmonyLib;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class HotpathAuditTuningTests
    {
        [Fact]
        public void EnabledAuditLogsSlowCallsAndSummaries()
        {
            var config = Host.GalmeRex.Config;
            var audit = config.Bind("Diagnostics", "HotpathAuditEnabled", false);
            var diagnostics = config.Bind("Diagnostics", "Enabled", false);
            var incremental = config.Bind("Performance", "PhysicalPlannerIncrementalEnabled", true);
            GameObject settler = new GameObject("Ada", typeof(SettlerController));
            GameObject block = new GameObject("audit-block", typeof(BoxCollider));
            Vector3 start = new Vector3(-300f, 0f, -300f), walledIn = new Vector3(-270f, 0f, -300f);
            block.transform.position = walledIn;
            block.GetComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
            try
            {
                // The audit is read at start, so start it as a restart with the setting on would.
                audit.Value = true;
                diagnostics.Value = true;
                object log = AccessTools.Field(typeof(GalmeRex.Plugin), "Log").GetValue(null);
                object harmony = AccessTools.Field(typeof(GalmeRex.Plugin), "_harmony").GetValue(Host.GalmeRex);
                typeof(GalmeRex.Plugin).Assembly.GetType("GalmeRex.HotpathAuditTuning")
                    .GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { config, log, harmony });

                // A synchronous route check that searches for its whole 4 ms budget is slow.
                incremental.Value = false;
                Host.RunFrames(1);
                Assert.False(CivilPathPlanner.HasRoute(start, walledIn, Pathfinding.AgentType.Humanoid));
                Assert.True(HostFixture.Logged("[HOTPATH-SLOW] nav.HasRouteSync "));
                settler.GetComponent<SettlerController>().TryFindForageTarget(out Pickable _);

                Host.RunFrames(101);
                Assert.True(HostFixture.Logged("[HOTPATH] 10s methods: "));
                Assert.True(HostFixture.Logged("nav.HasRouteSync 1x total="));
                Assert.True(HostFixture.Logged("search.Forage 1x total="));
                Assert.True(HostFixture.Logged("@Ada"));
            }
            finally
            {
                audit.Value = false;
                diagnostics.Value = false;
                incremental.Value = true;
                Object.Destroy(settler);
                Object.Destroy(block);
            }
        }
    }
}
