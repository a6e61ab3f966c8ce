/*
 * Checks the Performance setting LumberjackSharedDropSeekOnly. While it is true,
 * LumberjackJob.Tick does not sweep up nearby drops itself; once it is false, the same tick
 * collects them. CollectNearbyWood still picks up wood when it is called directly. Drop makes a
 * named item drop with a collider at a given point.
 */
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class LumberjackPickupHotpathTuningTests
    {
        static ItemDrop Drop(string name, Vector3 at)
        {
            var drop = new GameObject(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.transform.position = at;
            drop.gameObject.AddComponent<BoxCollider>();
            return drop;
        }

        [Fact]
        public void LumberjackTickSkipsLocalSweepsOnlyWhileEnabled()
        {
            // Bind returns the entry this test toggles; finally sets it back to true so that other
            // tests in the Host collection see the same value.
            var sweepOnly = Host.GalmeRex.Config.Bind("Performance", "LumberjackSharedDropSeekOnly", true, "");
            var go = new GameObject("settler");
            var wood = Drop("$item_wood", new Vector3(101, 0, 0));
            var seeds = Drop("$item_beechseeds", new Vector3(99, 0, 0));
            try
            {
                go.transform.position = new Vector3(100, 0, 0);
                var settler = go.AddComponent<SettlerController>();
                var job = new LumberjackJob();

                // With the setting on, the wood 1 m east and the seeds 1 m west of the settler
                // stay on the ground.
                job.Tick(settler);
                Assert.Equal(0, settler._inv.NrOfItems());

                sweepOnly.Value = false;
                job.Tick(settler);
                // With the setting off, one tick picks up both items, the seeds included.
                Assert.Equal(2, settler._inv.NrOfItems());
            }
            finally
            {
                sweepOnly.Value = true;
                Object.Destroy(go); Object.Destroy(wood.gameObject); Object.Destroy(seeds.gameObject);
            }
        }

        [Fact]
        public void SweepOutsideLumberjackTickRuns()
        {
            var go = new GameObject("settler");
            var wood = Drop("$item_wood", new Vector3(101, 0, 0));
            try
            {
                go.transform.position = new Vector3(100, 0, 0);
                var settler = go.AddComponent<SettlerController>();
                settler.CollectNearbyWood();
                Assert.True(settler._inv.ContainsItem(wood.m_itemData));
            }
            finally { Object.Destroy(go); Object.Destroy(wood.gameObject); }
        }
    }
}
