/*
 * Checks that a position 100 m from the only player in a PeerScope still counts as watched, so
 * distance from players does not stop settler simulation.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FullDistanceSimulationTuningTests
    {
        [Fact]
        public void SettlerFarFromEveryPlayerIsStillWatched()
        {
            using (PeerScope peer = new PeerScope(true, false, 1L))
            {
                peer.Make<Player>("player", Vector3.zero);
                Assert.True(SettlerSimulation.Watched(new Vector3(100f, 0f, 0f), false));
            }
        }
    }
}
