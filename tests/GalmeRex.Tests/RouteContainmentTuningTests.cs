/*
 * Checks that a route leaving the footprint is not treated as wandering while the plugin is
 * enabled, and is treated as wandering once the General/Enabled setting is switched off.
 */
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class RouteContainmentTuningTests
    {
        [Fact]
        public void RouteLeavingTheFootprintIsNotVetoedUnlessThePluginIsOff()
        {
            GameObject go = new GameObject("settler", typeof(SettlerAI));
            // Bind returns the host's existing entry for General/Enabled, so changing its Value
            // switches the running plugin.
            var enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            try
            {
                SettlerAI ai = go.GetComponent<SettlerAI>();
                Vector3 farGoal = new Vector3(100f, 0f, 100f);
                Assert.False(ai.VanillaRouteWanders(farGoal));
                enabled.Value = false;
                Assert.True(ai.VanillaRouteWanders(farGoal));
            }
            finally
            {
                // The setting goes back to true in finally because the host is shared with the
                // other "Host" collection tests.
                enabled.Value = true;
                Object.Destroy(go);
            }
        }
    }
}
