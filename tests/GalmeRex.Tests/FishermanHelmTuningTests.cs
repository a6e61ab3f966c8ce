/*
 * Tests how taking a ship's helm tunes its steering. Take doubles steer force and rudder speed,
 * repeated Steer calls must not double them again, and Release restores the originals and drops
 * the ship from Helms. The second test checks the heading controller's output against worked
 * angles. It also checks that turning General/Enabled off restores both the stock output and the
 * ship's own tuning at the next Steer.
 */
using BepInEx.Configuration;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FishermanHelmTuningTests
    {
        [Fact]
        public void HelmedShipSteersWithDoubledAuthorityUntilReleased()
        {
            GameObject boat = new GameObject("karve", typeof(Ship)), settlerGo = new GameObject("fisher", typeof(SettlerController));
            try
            {
                Ship ship = boat.GetComponent<Ship>();
                ship.m_stearForce = 0.5f;
                ship.m_rudderSpeed = 1f;
                Assert.True(ShipHelm.Take(ship, settlerGo.GetComponent<SettlerController>()));
                Assert.Equal(1f, ship.m_stearForce);
                Assert.Equal(2f, ship.m_rudderSpeed);
                ShipHelm.Steer(ship, new Vector3(0f, 0f, 10f), false);
                ShipHelm.Steer(ship, new Vector3(0f, 0f, 10f), false);
                Assert.Equal(1f, ship.m_stearForce); // no compounding
                ShipHelm.Release(ship);
                Assert.Equal(0.5f, ship.m_stearForce);
                Assert.Equal(1f, ship.m_rudderSpeed);
                Assert.False(ShipHelm.Helms.ContainsKey(ship));
            }
            finally
            {
                // Releasing again here keeps Helms from holding the ship if an assertion fails
                // before the earlier Release.
                ShipHelm.Release(boat.GetComponent<Ship>());
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
            }
        }

        [Fact]
        public void HeadingControllerUsesTwoSecondLeadAndTwentyEightDegreeGainOnlyWhileEnabled()
        {
            GameObject boat = new GameObject("karve", typeof(Ship), typeof(Rigidbody)), settlerGo = new GameObject("fisher", typeof(SettlerController));
            // Bind hands back the General/Enabled entry, so setting its Value toggles the tuning
            // while the test runs. The finally block sets it back to true for the other tests in
            // the Host collection.
            ConfigEntry<bool> enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            try
            {
                Ship ship = boat.GetComponent<Ship>();
                ship.m_stearForce = 0.5f;
                ship.m_rudderSpeed = 1f;
                boat.GetComponent<Rigidbody>().angularVelocity = new Vector3(0f, 10f * Mathf.Deg2Rad, 0f); // 10 deg/s
                ShipHelm.Take(ship, settlerGo.GetComponent<SettlerController>());
                Vector3 target = new Vector3(10f, 0f, 10f); // 45 deg to starboard
                // Worked value: the 45° heading error minus 10°/s over a 2 s lead is 25°. Divided
                // by the 28° gain this gives about 0.893.
                Assert.Equal((45f - 20f) / 28f, ShipHelm.Steer(ship, target, false), 3);
                enabled.Value = false;
                // With tuning off, 50° of lead is taken at the same 10°/s and the gain is 45°, so
                // (45 − 50) / 45 ≈ −0.111, a small turn the other way.
                Assert.Equal((45f - 50f) / 45f, ShipHelm.Steer(ship, target, false), 3);
                Assert.Equal(0.5f, ship.m_stearForce); // disabling restores at the next Steer
                Assert.Equal(1f, ship.m_rudderSpeed);
            }
            finally
            {
                enabled.Value = true;
                ShipHelm.Release(boat.GetComponent<Ship>());
                Object.Destroy(boat);
                Object.Destroy(settlerGo);
            }
        }
    }
}
