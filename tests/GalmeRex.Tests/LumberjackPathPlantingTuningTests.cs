/*
 * Checks where saplings may be planted. A path painted on the heightmap makes
 * TreeCatalog.FindPlantPoint return null, makes SeedSowing.StillGood refuse the spot and keeps
 * TreeCatalog.Create from spawning a Plant; repainting with another color makes the point usable
 * again. SeedSowing.Tick skips a spot inside a farm marker that shares the settler's owner id, but
 * it takes a spot inside another owner's farm.
 */
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class LumberjackPathPlantingTuningTests
    {
        static readonly Vector3 Spot = new Vector3(10, 0, 10);

        [Fact]
        public void PaintedPathIsNeverASaplingSpot()
        {
            var ground = new GameObject("ground").AddComponent<Heightmap>();
            var sapling = new GameObject("sapling");
            sapling.AddComponent<Plant>();
            var settler = new GameObject("settler").AddComponent<SettlerController>();
            try
            {
                ground.SetPaint(Spot, new Color(0, 0, 1));
                // Counting Plant objects before and after shows that Create spawned nothing, not
                // only that it returned false.
                int plants = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Length;

                Assert.Null(TreeCatalog.FindPlantPoint(Spot, 0f));
                Assert.False(new SeedSowing().StillGood(settler, Spot));
                Assert.False(TreeCatalog.Create(sapling, Spot));
                Assert.Equal(plants, Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Length);

                ground.SetPaint(Spot, new Color(0.6f, 0.6f, 0));
                Assert.Equal(Spot, TreeCatalog.FindPlantPoint(Spot, 0f));
            }
            finally
            {
                // Every Plant in the scene is destroyed, including the sapling template and any
                // plant a failing Create made.
                foreach (var p in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)) Object.Destroy(p.gameObject);
                Object.Destroy(ground.gameObject); Object.Destroy(settler.gameObject);
            }
        }

        [Fact]
        public void OwnSettlementFarmAreaIsSkippedDuringSowingTick()
        {
            // This spot is about 3.6 m from the own marker at (20,0,20), inside its 5 m radius.
            var spot = new Vector3(22, 0, 23);
            var marker = new GameObject("marker").AddComponent<FarmMarker>();
            var foreign = new GameObject("foreign").AddComponent<FarmMarker>();
            var settler = new GameObject("settler").AddComponent<SettlerController>();
            try
            {
                marker.transform.position = new Vector3(20, 0, 20);
                marker._radius = 5f;
                marker._ownerId = 42L;
                foreign.transform.position = new Vector3(40, 0, 40);
                foreign._radius = 5f;
                foreign._ownerId = 7L;
                settler.OwnerId = 42L;
                settler.transform.position = spot;
                var sowing = new SeedSowing();

                sowing.Tick(settler);
                Assert.Null(sowing._spot);
                // FindPlantPoint on its own still accepts the spot, so the skip comes from the
                // farm check in Tick.
                Assert.Equal(spot, TreeCatalog.FindPlantPoint(spot, 0f));

                // Here the settler is 1 m from the foreign marker owned by id 7, and Tick takes
                // the settler's position as the spot.
                settler.transform.position = new Vector3(40, 0, 41);
                sowing.Tick(settler);
                Assert.Equal(new Vector3(40, 0, 41), sowing._spot);
            }
            finally { Object.Destroy(marker.gameObject); Object.Destroy(foreign.gameObject); Object.Destroy(settler.gameObject); }
        }
    }
}
