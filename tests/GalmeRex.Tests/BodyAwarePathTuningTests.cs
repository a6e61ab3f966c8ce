/*
 * These tests check body-aware path tuning. While the "BodyAwarePathClearance" setting is on, a
 * settler's capsule radius is 0.46, and CivilPathPlanner tests clearance and door blocking against
 * the settler's real body; a transform without a settler gets the stock probe. Turning the setting
 * off and running a frame restores 0.5, and so does the plug-in's non-public Shutdown. The finally
 * block turns the setting back on before destroying the objects.
 */
using System.Reflection;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class BodyAwarePathTuningTests
    {
        [Fact]
        public void SettlerCapsuleShrinksAndPlannerProbesWithTheRealBody()
        {
            GameObject settler = new GameObject("settler", typeof(CapsuleCollider), typeof(SettlerController));
            settler.transform.position = new Vector3(0f, 0f, -5f);
            GameObject stranger = new GameObject("stranger");
            // A 1 x 2 x 1 box centred at x = 1, so its near face is at x = 0.5.
            GameObject wall = new GameObject("wall", typeof(BoxCollider));
            wall.transform.position = new Vector3(1f, 0.5f, 0f);
            wall.GetComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            var active = Host.GalmeRex.Config.Bind("Movement", "BodyAwarePathClearance", true);
            try
            {
                CapsuleCollider capsule = settler.GetComponent<CapsuleCollider>();
                // The tuning has already shrunk the capsule from 0.5 to 0.46 by the time the
                // settler exists.
                Assert.Equal(0.46f, capsule.radius, 4);

                // The wall is 0.40 m from the probe: clear for the stock 0.34 m, not for 0.46 x 0.96.
                Vector3 point = new Vector3(0.1f, 0f, 0f);
                Assert.False(CivilPathPlanner.HasBodyClearance(point, settler.transform));
                Assert.True(CivilPathPlanner.HasBodyClearance(point, stranger.transform));

                wall.AddComponent<Door>();
                // Once the wall carries a Door, the settler's body is reported as blocked only by
                // that door.
                Assert.True(CivilPathPlanner.BlockedOnlyByDoor(point, settler.transform));
                Assert.False(CivilPathPlanner.BlockedOnlyByDoor(point, stranger.transform));

                active.Value = false;
                // One frame lets the tuning react to the setting change.
                Host.RunFrames(1);
                Assert.Equal(0.5f, capsule.radius, 4);
                Assert.True(CivilPathPlanner.HasBodyClearance(point, settler.transform));

                // Back on, then the plug-in's shutdown gives the original radius back.
                active.Value = true;
                Host.RunFrames(1);
                Assert.Equal(0.46f, capsule.radius, 4);
                // Shutdown is static and non-public, so the test reaches it by reflection.
                typeof(GalmeRex.Plugin).Assembly.GetType("GalmeRex.BodyAwarePathTuning")
                    .GetMethod("Shutdown", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                Assert.Equal(0.5f, capsule.radius, 4);
            }
            finally
            {
                // Restores the default even when an assert fails, so later tests see the tuning
                // on.
                active.Value = true;
                Host.RunFrames(1);
                Object.Destroy(settler);
                Object.Destroy(stranger);
                Object.Destroy(wall);
            }
        }
    }
}
