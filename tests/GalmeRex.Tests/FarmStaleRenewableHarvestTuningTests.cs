/*
 * Checks how a wild renewable inside a carrot field is treated. Three pickables are made at 3, 4
 * and 11 m from the marker, each is picked through RPC_Pick, and their ZDOs show which were
 * deleted. IsSameCropFamily is checked before picking for the off-crop one inside the field and
 * afterwards for one that was already picked.
 */
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmStaleRenewableHarvestTuningTests
    {
        private static readonly Vector3 Farm = new Vector3(-3000, 0, 3000);

        private static Pickable Wild(string name, float x)
        {
            GameObject go = new GameObject(name, typeof(ZNetView), typeof(Pickable));
            go.transform.position = Farm + new Vector3(x, 0, 0);
            Pickable pickable = go.GetComponent<Pickable>();
            // A respawn time above zero makes each pickable a renewable, which is what the cleanup
            // acts on.
            pickable.m_respawnTimeMinutes = 300f;
            return pickable;
        }

        [Fact]
        public void StaleWildRenewableIsHarvestedOnceThenDeletedWhileMatchingOrOutsideOnesRegrow()
        {
            CropKind carrot = new CropKind { SeedlingPrefabName = "sapling_stalecarrot", RipeForms = { "Pickable_StaleCarrot" } };
            CropCatalog.Crops.Add(carrot);
            GameObject markerGo = new GameObject("farm_marker", typeof(ZNetView), typeof(FarmMarker));
            markerGo.transform.position = Farm;
            FarmMarker marker = markerGo.GetComponent<FarmMarker>();
            marker.RPC_SetCrop(0L, 0L, "sapling_stalecarrot");
            // stale is an off-crop raspberry 3 m inside the field, matching is a carrot at 4 m,
            // and outside is a raspberry at 11 m, beyond the field.
            Pickable stale = Wild("Pickable_StaleRaspberry(Clone)", 3f), matching = Wild("Pickable_StaleCarrot", 4f), outside = Wild("Pickable_StaleRaspberry", 11f);
            Pickable[] all = { stale, matching, outside };
            ZDO[] zdos = System.Array.ConvertAll(all, p => p.GetComponent<ZNetView>().GetZDO());
            try
            {
                Assert.True(FarmerJob.IsSameCropFamily(stale, carrot)); // stock: not a carrot
                // RPC_Pick is called directly on each pickable; afterwards only the off-crop one
                // inside the field is expected to be deleted rather than left to regrow.
                foreach (Pickable p in all) p.RPC_Pick(0L, 0);
                Assert.False(zdos[0].IsValid()); // stock: it regrows, invisible, forever
                Assert.True(zdos[1].IsValid() && zdos[2].IsValid());
                Assert.False(FarmerJob.IsSameCropFamily(outside, carrot)); // picked: no second harvest
            }
            finally
            {
                CropCatalog.Crops.Remove(carrot);
                // The cast to object tests for a real null reference, and p.gameObject != null
                // then uses Unity's overloaded check, so pickables already destroyed by the pick
                // are skipped.
                foreach (Pickable p in all) if ((object)p != null && p.gameObject != null) Object.Destroy(p.gameObject);
                Object.Destroy(markerGo);
            }
        }
    }
}
