/*
 * Tests the fisherman's trip home. SailHomeTick plans a standoff point 25 m seaward of the mooring
 * once per trip, and a FishTick in between lets the next trip plan anew. With a landing, the boat
 * must come within 4 m of the mooring before going ashore. Neither wading water under the hull nor
 * a shallow bar on the way ends the trip early, and the standoff counts as reached only within 6
 * m. StepOntoTheJetty lands the settler on the landing when the hull, not the helm, is within 6 m
 * of it.
 */
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FishermanReturnTuningTests
    {
        /// <summary>
        /// Places a box collider of the given size centred on the point; its top face acts as
        /// seabed or shoal.
        /// </summary>
        private static GameObject Block(Vector3 center, Vector3 size)
        {
            GameObject go = new GameObject("block");
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A job sailing home to a mooring at the origin with its landing 5 m inland.</summary>
        private static FisherJob Homebound(Ship ship, bool hasLanding)
        {
            // _landing is always set and _hasLanding is passed separately, so false lets a test
            // take the no-landing path over the same geometry.
            return new FisherJob { _ship = ship, _leg = FisherJob.Leg.SailHome, _landing = new Vector3(0f, 0f, -5f), _hasLanding = hasLanding };
        }

        [Fact]
        public void ReturnTripSailsThroughATwentyFiveMetreSeawardRunway()
        {
            GameObject boat = new GameObject("karve", typeof(Ship)), settlerGo = new GameObject("fisher", typeof(SettlerController));
            try
            {
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                boat.transform.position = new Vector3(0f, 30f, 100f);
                FisherJob job = Homebound(boat.GetComponent<Ship>(), true);
                job._moor = new Vector3(0f, 0f, 0.001f); // a saved (non-zero) mooring
                job.SailHomeTick(settler);
                Assert.True(job._hasStandoff); // stock: straight for the mooring
                // 25.001 is the mooring's z of 0.001 plus 25 m, on the side of the boat, which
                // lies seaward at z = 100.
                Assert.Equal(25.001f, job._standoff.z, 3);
                // The trip's sailing clock is set to the current time when the standoff is
                // planned.
                Assert.Equal(Time.time, job._sailingSince);

                // Clearing the flag by hand shows whether a second tick in the same trip plans
                // again.
                job._hasStandoff = false;
                job.SailHomeTick(settler);
                Assert.False(job._hasStandoff); // planned once per trip
                job._leg = FisherJob.Leg.Fish;
                job.FishTick(settler); // fishing again: the next trip home plans anew
                job.SailHomeTick(settler);
                Assert.True(job._hasStandoff);
            }
            finally
            {
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
            }
        }

        [Fact]
        public void WithALandingTheBoatMooresWithinFourMetresAndNeitherShallowsNorWadingWaterEndTheTrip()
        {
            GameObject boat = new GameObject("karve", typeof(Ship)), settlerGo = new GameObject("fisher", typeof(SettlerController));
            GameObject wade = Block(new Vector3(0f, 28f, 10f), new Vector3(4f, 2f, 4f)); // 1 m of water at z 8..12
            GameObject bar = Block(new Vector3(20f, 28.5f, 4f), new Vector3(10f, 1f, 2f)); // a shallow bar at x 15..25, z 3..5
            try
            {
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                Ship ship = boat.GetComponent<Ship>();
                // Places the boat, builds a fresh homebound job with its landing 5 m inland of the
                // given mooring and runs one tick. The returned leg reads Ashore if the trip ended
                // and SailHome if the boat is still sailing.
                FisherJob.Leg Sail(Vector3 at, bool landing, Vector3 moor)
                {
                    boat.transform.position = at;
                    FisherJob job = Homebound(ship, landing);
                    job._moor = moor;
                    job._landing = moor + new Vector3(0f, 0f, -5f);
                    job.SailHomeTick(settler);
                    return job._leg;
                }
                // Both moorings use z = 0.001 so they count as saved moorings, as in the first
                // test.
                Vector3 dock = new Vector3(0f, 0f, 0.001f), barDock = new Vector3(20f, 0f, 0.001f);
                // moored within 9 m (stock) / 4 m
                Assert.Equal(FisherJob.Leg.Ashore, Sail(new Vector3(0f, 30f, 6f), false, dock));
                Assert.Equal(FisherJob.Leg.SailHome, Sail(new Vector3(0f, 30f, 6f), true, dock));
                // wading water under the hull 10 m out
                Assert.Equal(FisherJob.Leg.Ashore, Sail(new Vector3(0f, 30f, 10f), false, dock));
                Assert.Equal(FisherJob.Leg.SailHome, Sail(new Vector3(0f, 30f, 10f), true, dock));
                // a shallow bar between the boat 11 m out and the mooring
                Assert.Equal(FisherJob.Leg.Ashore, Sail(new Vector3(20f, 30f, 11f), false, barDock));
                Assert.Equal(FisherJob.Leg.SailHome, Sail(new Vector3(20f, 30f, 11f), true, barDock));

                // the standoff counts as reached within 9 m (stock) / 6 m
                boat.transform.position = new Vector3(0f, 30f, 32f);
                FisherJob stock = Homebound(ship, false), tuned = Homebound(ship, true);
                foreach (FisherJob j in new[] { stock, tuned })
                {
                    j._moor = dock;
                    j._standoff = new Vector3(0f, 0f, 25f);
                    j._hasStandoff = true;
                    j.SailHomeTick(settler);
                }
                // The stock job treats the standoff as reached and drops it, while the tuned job
                // keeps sailing for it.
                Assert.False(stock._hasStandoff);
                Assert.True(tuned._hasStandoff);
            }
            finally
            {
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
                Object.Destroy(wade);
                Object.Destroy(bar);
            }
        }

        [Fact]
        public void FishermanStepsOntoTheLandingWhenTheHullIsWithinSixMetres()
        {
            GameObject boat = new GameObject("longship", typeof(Ship)), hull = new GameObject("hull"), settlerGo = new GameObject("fisher", typeof(SettlerController));
            try
            {
                // The helm at z = 9 is 10 m from the landing at z = −1.
                boat.transform.position = new Vector3(0f, 30f, 9f); // the helm 10 m from the landing
                hull.transform.SetParent(boat.transform, false);
                // A 16 m hull centred on the boat spans z 1 to 17, so the bow is 2 m from the
                // landing.
                hull.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 16f); // the bow reaches z = 1
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                FisherJob job = new FisherJob { _ship = boat.GetComponent<Ship>(), _landing = new Vector3(0f, 31f, -1f), _hasLanding = true };
                job.StepOntoTheJetty(settler);
                Assert.Equal(new Vector3(0f, 31.35f, -1f), settler.transform.position); // stock: over the side at the helm

                job._landing = new Vector3(0f, 31f, -7f); // bow 8 m off: the stock step
                job.StepOntoTheJetty(settler);
                // With the bow beyond 6 m, the settler is left at the helm's z of 9 rather than on
                // the landing.
                Assert.Equal(9f, settler.transform.position.z, 3);
            }
            finally
            {
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
            }
        }
    }
}
