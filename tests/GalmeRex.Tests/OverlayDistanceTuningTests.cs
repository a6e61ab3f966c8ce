/*
 * With the local player at the origin, one frame after setup the overlay labels a settler 100 m
 * away, beyond 48 m. It also draws one line for every non-null settler instance, whatever its
 * distance.
 */
using System.Linq;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class OverlayDistanceTuningTests
    {
        [Fact]
        public void OverlayLabelsAndDrawsASettlerBeyond48Metres()
        {
            using (PeerScope peer = new PeerScope(true, false, 1L))
            {
                peer.LocalPlayer(Vector3.zero);
                SettlerController far = peer.Make<SettlerController>("Solbero_Settler(Clone)", new Vector3(100f, 0f, 0f));
                SettlerOverlay overlay = peer.Make<SettlerOverlay>("overlay", Vector3.zero);
                Host.RunFrames(1);
                Assert.Contains(far, overlay.Labels);
                Assert.Equal(SettlerController.Instances.Count(s => s != null), overlay.LinesDrawn);
            }
        }
    }
}
