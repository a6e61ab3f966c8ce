/*
 * Tests three shortcuts on the fisherman's busy paths. A failed fishing-ground search is
 * remembered for two seconds unless the boat moves at least four metres. The ground scan probes
 * each candidate point once and reads other fishermen's claims from Claimed. The mooring search
 * reuses a piece scan from SceneObjectCache for up to five seconds. Most results are compared with
 * the stock answer by turning General/Enabled off. The finally blocks clear Claimed and destroy
 * the objects, since this static state is shared across the Host collection.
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
    public class FishermanHotpathTuningTests
    {
        [Fact]
        public void FailedGroundSearchWaitsTwoSecondsUnlessTheBoatMovesFourMetres()
        {
            GameObject seabed = new GameObject("seabed"), boat = new GameObject("karve", typeof(Ship)), settlerGo = new GameObject("fisher", typeof(SettlerController));
            SettlerController settler = settlerGo.GetComponent<SettlerController>();
            try
            {
                // The box top sits at 29 m, 1 m under the 30 m water line the boat floats at, so
                // every probe finds only 1 m of depth.
                seabed.transform.position = new Vector3(0f, 28.5f, 0f);
                BoxCollider shallows = seabed.AddComponent<BoxCollider>();
                shallows.size = new Vector3(400f, 1f, 400f); // 1 m of water everywhere
                boat.transform.position = new Vector3(0f, 30f, 0f);
                FisherJob job = new FisherJob { _ship = boat.GetComponent<Ship>() };
                // This first search fails in the shallows, which starts the two-second wait.
                Assert.False(job.PickFishingGround(settler));
                shallows.enabled = false; // deep water now
                Assert.False(job.PickFishingGround(settler)); // stock: searches again and finds it
                // Running one frame with 2.1 s lets the two-second wait lapse, so the next search
                // really probes and finds the deep water.
                Host.RunFrames(1, 2.1f);
                Assert.True(job.PickFishingGround(settler));

                // A fresh failure starts a new wait, which is now ended by drift instead of time.
                shallows.enabled = true;
                Assert.False(job.PickFishingGround(settler));
                shallows.enabled = false;
                boat.transform.position = new Vector3(3f, 30f, 0f);
                Assert.False(job.PickFishingGround(settler)); // 3 m of drift: still waiting
                // 4.5 m from where the search failed is past the four-metre threshold, so the wait
                // is dropped with no time passing.
                boat.transform.position = new Vector3(4.5f, 30f, 0f);
                Assert.True(job.PickFishingGround(settler));
            }
            finally
            {
                FisherJob.Claimed.Remove(settler);
                Object.Destroy(seabed);
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
            }
        }

        [Fact]
        public void GroundScanProbesEachPointOnceAndSnapshotsOtherFishermen()
        {
            GameObject boat = new GameObject("karve", typeof(Ship)), settlerGo = new GameObject("fisher", typeof(SettlerController)), otherGo = new GameObject("rival", typeof(SettlerController));
            SettlerController settler = settlerGo.GetComponent<SettlerController>(), rival = otherGo.GetComponent<SettlerController>();
            ConfigEntry<bool> enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            try
            {
                boat.transform.position = new Vector3(0f, 30f, 0f);
                FisherJob.Claimed[rival] = new Vector3(0f, 0f, 22f); // crowds the first two candidates
                // DepthProbes is a running static count, so each search is measured as the
                // difference from a value taken just before it.
                int before = ShipHelm.DepthProbes;
                FisherJob job = new FisherJob { _ship = boat.GetComponent<Ship>() };
                Assert.True(job.PickFishingGround(settler));
                // tuned holds only this search's probes, and the stock run below is measured the
                // same way for comparison.
                int tuned = ShipHelm.DepthProbes - before;
                Assert.Equal(20f, job._ground.x, 3); // the third candidate, 28 m from the rival's claim
                enabled.Value = false;
                before = ShipHelm.DepthProbes;
                FisherJob stock = new FisherJob { _ship = boat.GetComponent<Ship>() };
                Assert.True(stock.PickFishingGround(settler));
                // Both searches must settle on the same ground, so the probe saving changes cost
                // but not outcome.
                Assert.Equal(job._ground, stock._ground);
                Assert.Equal(ShipHelm.DepthProbes - before - 3, tuned); // each candidate's route ends on it: probed again by stock
            }
            finally
            {
                enabled.Value = true;
                FisherJob.Claimed.Remove(settler);
                FisherJob.Claimed.Remove(rival);
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
                Object.Destroy(otherGo);
            }
        }

        [Fact]
        public void MooringSearchReusesItsPieceScanForFiveSeconds()
        {
            GameObject far = new GameObject("dock_far", typeof(Piece)), settlerGo = new GameObject("fisher", typeof(SettlerController));
            GameObject near = null;
            ConfigEntry<bool> enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            try
            {
                far.transform.position = new Vector3(30f, 0f, 0f);
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                // The near dock is created after the cached list is filled, so only a rescan can
                // find it.
                near = new GameObject("dock_near", typeof(Piece));
                near.transform.position = new Vector3(10f, 0f, 0f);
                // The last piece scan is 2 s old and saw only the far dock.
                SceneObjectCache.Entry<Piece>.Items = new[] { far.GetComponent<Piece>() };
                SceneObjectCache.Entry<Piece>.Initialized = true;
                SceneObjectCache.Entry<Piece>.RefreshedAt = Time.unscaledTime - 2f;
                FisherJob job = new FisherJob();
                Assert.True(job.TryFindMooring(settler));
                Assert.Equal(30f, job._landing.x); // stock rescans after 1 s and finds the nearer piece
                enabled.Value = false;
                // With tuning off, the same 2 s-old scan is treated as stale, and the landing
                // moves to the near dock at x = 10.
                Assert.True(job.TryFindMooring(settler));
                Assert.Equal(10f, job._landing.x);
            }
            finally
            {
                enabled.Value = true;
                Object.Destroy(far);
                // near stays null if a step before its creation throws, hence the guard.
                if (near != null) Object.Destroy(near);
                Object.Destroy(settlerGo);
            }
        }
    }
}
