/*
 * Checks that picking a fiddlehead near a farm marker removes the plant's network object, but only
 * when three things hold: the plant is in range of the marker, it belongs to this peer, and it is
 * a fiddlehead by its object name or by its item prefab's name. Plant puts each pickable at a
 * chosen east offset from one shared farm point. That lets the test set plants just inside and
 * just outside the reach.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FiddleheadCleanupTuningTests
    {
        private static readonly Vector3 Farm = new Vector3(3000, 0, -3000);

        private static Pickable Plant(string name, float x)
        {
            GameObject go = new GameObject(name, typeof(ZNetView), typeof(Pickable));
            go.transform.position = Farm + new Vector3(x, 5, 0);
            return go.GetComponent<Pickable>();
        }

        [Fact]
        public void PickedFiddleheadNearAFarmIsDestroyedOnlyWhenInRangeOwnedAndAFiddlehead()
        {
            GameObject markerGo = new GameObject("farm_marker", typeof(FarmMarker));
            markerGo.transform.position = Farm;
            markerGo.GetComponent<FarmMarker>().Radius = 0f; // floored to 3 m, plus 12 m
            GameObject fernItem = new GameObject("FiddleheadFern");
            // At 14.9 m and 15.1 m these two plants straddle the 15 m reach, which is the 3 m
            // floor plus 12 m.
            Pickable near = Plant("Pickable_Fiddlehead(Clone)", 14.9f), far = Plant("Pickable_Fiddlehead", 15.1f);
            Pickable byItem = Plant("Pickable_Greens", 5f), notOwned = Plant("Pickable_Fiddlehead", 5f), other = Plant("Pickable_Raspberry", 5f);
            byItem.m_itemPrefab = fernItem;
            // Owner 99 makes this plant someone else's ZDO, so it must survive even though it is a
            // fiddlehead in range.
            notOwned.GetComponent<ZNetView>().GetZDO().SetOwner(99L);
            try
            {
                Pickable[] all = { near, far, byItem, notOwned, other };
                // The ZDOs are kept in the same order as all, because a destroyed plant can no
                // longer be reached through its components.
                ZDO[] zdos = System.Array.ConvertAll(all, p => p.GetComponent<ZNetView>().GetZDO());
                foreach (Pickable p in all) p.RPC_Pick(0L, 0);
                Assert.True(near == null); // stock: it stays and respawns
                Assert.False(zdos[0].IsValid());
                Assert.False(zdos[2].IsValid()); // found by its item's name
                Assert.True(zdos[1].IsValid() && zdos[3].IsValid() && zdos[4].IsValid()); // out of range, not owned, no fiddlehead
            }
            finally
            {
                // Cleanup runs whether or not an assertion fails. The cast to object compares the
                // raw reference, bypassing Unity's overloaded null check.
                foreach (Pickable p in new[] { near, far, byItem, notOwned, other }) if ((object)p != null) Object.Destroy(p.gameObject);
                Object.Destroy(fernItem);
                Object.Destroy(markerGo);
            }
        }
    }
}
