/*
 * Checks that a settler's bed-exit spot works across sleep and reloads. The spot is stored in the
 * settler's ZDO when sleep starts, and when sleep stops it moves the settler back and is cleared.
 * A spot that is still stored when the controller wakes is applied if it is near, or discarded
 * with a logged warning if it is far.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class BedExitPositionTuningTests
    {
        /// <summary>
        /// The Rigidbody and ZNetView go on before SettlerController, and the position is set
        /// first, so that its Awake sees all three when it checks a persisted spot against where
        /// the settler stands.
        /// </summary>
        private static SettlerController Settler(GameObject go, Vector3 at)
        {
            go.AddComponent<Rigidbody>();
            go.AddComponent<ZNetView>();
            go.transform.position = at;
            return go.AddComponent<SettlerController>();
        }

        [Fact]
        public void LeavingBedReturnsToStandingSpot()
        {
            GameObject go = new GameObject("settler"), bed = new GameObject("bed");
            try
            {
                bed.transform.position = new Vector3(5, 1, 5);
                SettlerController settler = Settler(go, new Vector3(2, 0, 3));
                ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
                SettlerRest rest = new SettlerRest { _settler = settler };
                // The spot saved is where the settler stands, (2,0,3), not the bed's (5,1,5).
                rest.StartSleep(bed.transform);
                Assert.True(zdo.GetBool("inn_lagfix_bed_exit_valid"));
                Assert.Equal(new Vector3(2, 0, 3), zdo.GetVec3("inn_lagfix_bed_exit", Vector3.zero));
                // StopSleep has to move the transform, the Rigidbody and the ZDO position alike.
                // It then clears the valid flag so a later stop cannot reuse the spot.
                rest.StopSleep();
                Assert.Equal(new Vector3(2, 0, 3), go.transform.position);
                Assert.Equal(new Vector3(2, 0, 3), go.GetComponent<Rigidbody>().position);
                Assert.Equal(new Vector3(2, 0, 3), zdo.GetPosition());
                Assert.False(zdo.GetBool("inn_lagfix_bed_exit_valid"));
            }
            finally { Object.Destroy(go); Object.Destroy(bed); }
        }

        [Fact]
        public void PersistedSpotServesReloadAndFarSpotIsDropped()
        {
            GameObject go = new GameObject("settler"), far = new GameObject("far");
            try
            {
                // StopSleep on a fresh rest (after an unload) takes the ZDO spot.
                SettlerController settler = Settler(go, new Vector3(5, 1, 5));
                ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
                zdo.Set("inn_lagfix_bed_exit", new Vector3(4, 0, 4));
                zdo.Set("inn_lagfix_bed_exit_valid", true);
                // A new SettlerRest holds no spot of its own, so the (4,0,4) it moves to can only
                // come from the ZDO.
                new SettlerRest { _settler = settler }.StopSleep();
                Assert.Equal(new Vector3(4, 0, 4), go.transform.position);

                // Awake: a spot within 6 m is applied, one beyond is discarded with a warning.
                far.AddComponent<Rigidbody>();
                ZDO farZdo = far.AddComponent<ZNetView>().GetZDO();
                farZdo.Set("inn_lagfix_bed_exit", new Vector3(1, 0, 0));
                farZdo.Set("inn_lagfix_bed_exit_valid", true);
                far.AddComponent<SettlerController>();
                Assert.Equal(new Vector3(1, 0, 0), far.transform.position);
                // The new spot (20,0,0) lies 19 m from where the settler now stands at (1,0,0),
                // which is past the 6 m limit.
                farZdo.Set("inn_lagfix_bed_exit", new Vector3(20, 0, 0));
                farZdo.Set("inn_lagfix_bed_exit_valid", true);
                // Destroying and re-adding the controller replays Awake on the same object and
                // ZDO, as a reload would.
                Object.Destroy(far.GetComponent<SettlerController>());
                far.AddComponent<SettlerController>();
                Assert.Equal(new Vector3(1, 0, 0), far.transform.position);
                Assert.False(farZdo.GetBool("inn_lagfix_bed_exit_valid"));
                Assert.True(HostFixture.Logged("[BED-RELOAD] Discarded an implausible persisted bed-exit point"));
            }
            finally { Object.Destroy(go); Object.Destroy(far); }
        }
    }
}
