/*
 * Tests the fisherman's water checks against solid boxes, with the water line at 30 m. With tuning
 * on, a fishing ground is found in 2 m of water 20 m from the boat. The open-water ring around a
 * point shrinks to 8 m, so a nearby islet no longer breaks it, and MoorTick takes a boat 90 m
 * away. With General/Enabled off, each of these gives the stock answer instead.
 */
using BepInEx.Configuration;
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FishermanWaterTuningTests
    {
        /// <summary>A solid block spanning the given bounds (sea level is 30).</summary>
        private static GameObject Block(string name, Vector3 center, Vector3 size)
        {
            GameObject go = new GameObject(name);
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        [Fact]
        public void FishermanFindsGroundInTwoMetreWaterOnlyWhileEnabled()
        {
            GameObject seabed = Block("seabed", new Vector3(0f, 27f, 0f), new Vector3(400f, 2f, 400f)); // 2 m of water everywhere
            GameObject boat = new GameObject("karve", typeof(Ship)), settlerGo = new GameObject("fisher", typeof(SettlerController));
            ConfigEntry<bool> enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            SettlerController settler = settlerGo.GetComponent<SettlerController>();
            try
            {
                boat.transform.position = new Vector3(0f, 30f, 0f);
                FisherJob job = new FisherJob { _ship = boat.GetComponent<Ship>() };
                Assert.True(job.PickFishingGround(settler)); // stock needs 3 m at the ground and 2.6 m around and on the way
                // DistanceXZ ignores height, so the ground lies 20 m out across the water from the
                // boat.
                Assert.Equal(20f, Utils.DistanceXZ(job._ground, boat.transform.position), 3);
                enabled.Value = false;
                // A fresh job keeps anything left from the tuned pick out of the stock answer.
                Assert.False(new FisherJob { _ship = boat.GetComponent<Ship>() }.PickFishingGround(settler));
            }
            finally
            {
                enabled.Value = true;
                FisherJob.Claimed.Remove(settler);
                Object.Destroy(seabed);
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
            }
        }

        [Fact]
        public void OpenWaterRingShrinksToEightMetresAndBoatsAreFoundSixtyMetresPastRange()
        {
            // The islet spans x 15 to 25, so its near edge is 15 m from the origin: inside an 18 m
            // ring, outside an 8 m one.
            GameObject island = Block("islet", new Vector3(20f, 30f, 0f), new Vector3(10f, 10f, 10f)); // 15..25 m east, above water
            GameObject boat = new GameObject("karve", typeof(Ship)), settlerGo = new GameObject("fisher", typeof(SettlerController));
            ConfigEntry<bool> enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            try
            {
                // 90 m is 50 m past the 40 m range, inside the extra 60 m the tuning allows.
                boat.transform.position = new Vector3(-90f, 30f, 0f); // 90 m from the settler; FishingRange() is 40
                FisherJob job = new FisherJob();
                Assert.True(job.OpenWaterAround(Vector3.zero)); // the 18 m stock ring touches the islet
                job.MoorTick(settlerGo.GetComponent<SettlerController>());
                // Assert.Same requires the exact Ship component from the scene, not just any boat.
                Assert.Same(boat.GetComponent<Ship>(), job._ship);
                enabled.Value = false;
                FisherJob stock = new FisherJob();
                Assert.False(stock.OpenWaterAround(Vector3.zero));
                stock.MoorTick(settlerGo.GetComponent<SettlerController>());
                Assert.Null(stock._ship);
            }
            finally
            {
                enabled.Value = true;
                ShipHelm.Release(boat.GetComponent<Ship>());
                Object.Destroy(island);
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
            }
        }
    }
}
