/*
 * Checks that `ItemDrawerBridge.IsManaged` keeps its result for the rest of the frame, per settler
 * and drawer. A drawer turned off in the same frame still counts as managed for the settler that
 * already asked. A different settler is checked fresh, and after one frame the first settler is
 * checked again.
 */
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class DrawerTargetFrameCacheTuningTests
    {
        [Fact]
        public void ManagedCheckIsKeptForTheFramePerSettlerAndDrawer()
        {
            // Two settlers show that the stored result is keyed by settler as well as by drawer.
            SettlerController settler = CaretakerKit.Settler(), other = CaretakerKit.Settler();
            GameObject drawerGo = new GameObject("drawer", typeof(ZNetView));
            drawerGo.transform.position = CaretakerKit.Origin + new Vector3(2f, 0f, 0f);
            try
            {
                ItemDrawerBridge.Target drawer = new ItemDrawerBridge.Target(drawerGo, "$item_wood", 100);
                Assert.True(ItemDrawerBridge.IsManaged(settler, drawer));
                // The drawer is disabled within the same frame as the first check.
                drawerGo.SetActive(false);
                Assert.True(ItemDrawerBridge.IsManaged(settler, drawer)); // stock: false, the drawer is gone
                // This settler has no stored answer yet, so the inactive drawer is checked and
                // rejected.
                Assert.False(ItemDrawerBridge.IsManaged(other, drawer));
                // After a frame the stored result expires and the inactive drawer is no longer
                // managed.
                Host.RunFrames(1);
                Assert.False(ItemDrawerBridge.IsManaged(settler, drawer));
            }
            finally { CaretakerKit.Destroy(settler, other, drawerGo.transform); }
        }
    }
}
