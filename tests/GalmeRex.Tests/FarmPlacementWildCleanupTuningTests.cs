/*
 * Tests that placing, removing or re-cropping a farm marker deletes wild renewable pickables
 * inside the field. Wild builds each pickable as a networked object offset along x from the farm
 * centre, and the tests read the returned ZDOs: an invalid ZDO means the object was deleted.
 * Placement is triggered through Piece.SetCreator, removal through Piece.DropResources and a crop
 * change through the RPC_SetCrop RPC. The later sweep of loaded fields is reached by running host
 * frames. The created objects are destroyed in the finally blocks so other Host-collection tests
 * start on empty ground.
 */
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmPlacementWildCleanupTuningTests
    {
        /// <summary>A wild renewable at x metres from farm, picked (so invisible) unless told
        /// otherwise; extra components (a Plant) make it cultivated.</summary>
        private static ZDO Wild(Vector3 farm, string name, float x, bool picked = true, params System.Type[] extra)
        {
            // Extra component types go first and ZNetView and Pickable are appended, so a call
            // with no extras still gets both; one extra, such as Plant, gives a three-entry array.
            System.Type[] types = new System.Type[extra.Length + 2];
            extra.CopyTo(types, 0);
            types[extra.Length] = typeof(ZNetView);
            types[extra.Length + 1] = typeof(Pickable);
            GameObject go = new GameObject(name, types);
            go.transform.position = farm + new Vector3(x, 0, 0);
            Pickable pickable = go.GetComponent<Pickable>();
            pickable.SetPicked(picked);
            // A respawn time above zero makes the pickable a renewable; this helper sets 60
            // minutes on every pickable it makes.
            pickable.m_respawnTimeMinutes = 60f;
            // Callers keep only the ZDO; the helper below finds the GameObject again through
            // ZNetScene when it is time to destroy it.
            return go.GetComponent<ZNetView>().GetZDO();
        }

        private static void Destroy(params ZDO[] zdos)
        {
            foreach (ZDO zdo in zdos)
            {
                // Objects already deleted by the code under test have no instance left, so the
                // null check skips them.
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view != null) Object.Destroy(view.gameObject);
            }
        }

        [Fact]
        public void PlacingOrDestroyingAFarmDeletesPickedWildRenewablesInsideIt()
        {
            Vector3 farm = new Vector3(7000, 0, 7000);
            // Distances from the centre: stale at 4 m (picked), visible at 5 m (not picked),
            // outside at 10.5 m, and planted at 3 m with a Plant. Only picked, uncultivated ones
            // inside the field are expected to go.
            ZDO stale = Wild(farm, "Pickable_WcBerry(Clone)", 4f), visible = Wild(farm, "Pickable_WcBerry", 5f, false);
            ZDO outside = Wild(farm, "Pickable_WcBerry", 10.5f), planted = Wild(farm, "Pickable_WcBerry", 3f, true, typeof(Plant));
            stale.SetOwner(99L); // another peer's: ownership is claimed first
            GameObject markerGo = new GameObject("farm_marker", typeof(ZNetView), typeof(Piece), typeof(FarmMarker));
            markerGo.transform.position = farm;
            Piece piece = markerGo.GetComponent<Piece>();
            ZDO later = null;
            try
            {
                // SetCreator stands in for placing the piece, and stale is expected to be gone
                // straight after it.
                piece.SetCreator(123L, "tester");
                Assert.False(stale.IsValid()); // stock: it respawns inside the new field
                Assert.True(visible.IsValid() && outside.IsValid() && planted.IsValid());
                // A picked renewable at 6 m, made after placement. It shows that a repeated
                // SetCreator does not sweep again, while DropResources does, so the field edge
                // lies between 6 and 10.5 m.
                later = Wild(farm, "Pickable_WcBerry", 6f);
                piece.SetCreator(123L, "tester");
                Assert.True(later.IsValid()); // placement cleanup runs once per piece
                // Removing the piece sweeps the field again and deletes later, but the unpicked,
                // outside and planted ones survive.
                piece.DropResources();
                Assert.False(later.IsValid());
                Assert.True(visible.IsValid() && outside.IsValid() && planted.IsValid());
            }
            finally
            {
                Destroy(stale, visible, outside, planted, later);
                Object.Destroy(markerGo);
            }
        }

        [Fact]
        public void CropChangeAndLoadedFieldReconciliationDeleteOnlyMismatchedOnes()
        {
            Vector3 farm = new Vector3(7000, 0, -7000);
            // Each crop lists the pickable names of its ripe form; a wild pickable whose name
            // matches the field's crop is treated as a match and is kept.
            CropKind carrot = new CropKind { SeedlingPrefabName = "sapling_wccarrot", RipeForms = { "Pickable_WcCarrot" } };
            CropKind turnip = new CropKind { SeedlingPrefabName = "sapling_wcturnip", RipeForms = { "Pickable_WcTurnip" } };
            CropCatalog.Crops.AddRange(new[] { carrot, turnip });
            ZDO carrotWild = Wild(farm, "Pickable_WcCarrot", 4f), turnipWild = Wild(farm, "Pickable_WcTurnip", 5f), carrotLater = null;
            GameObject markerGo = new GameObject("farm_marker", typeof(ZNetView), typeof(FarmMarker));
            markerGo.transform.position = farm;
            ZNetView view = markerGo.GetComponent<ZNetView>();
            // The crop is written straight into the marker's ZDO, so the field starts as carrot
            // before any RPC arrives.
            view.GetZDO().Set("inn_farm_crop", "sapling_wccarrot");
            try
            {
                // Switching to turnip is expected to delete the picked wild carrot and keep the
                // turnip one, which now matches the field.
                view.InvokeRPC("RPC_SetCrop", 0L, "sapling_wcturnip");
                Assert.False(carrotWild.IsValid()); // stock: kept
                Assert.True(turnipWild.IsValid());
                view.InvokeRPC("RPC_SetCrop", 0L, "sapling_unknown"); // rejected: nothing changes
                // Created after the crop change, so only the periodic reconciliation of loaded
                // fields can remove it.
                carrotLater = Wild(farm, "Pickable_WcCarrot", 6f);
                Host.RunFrames(25); // past the 2 s gate of Plugin.Update's Tick
                // Deleting a carrot here shows that the field still holds turnip after the unknown
                // crop was rejected.
                Assert.False(carrotLater.IsValid());
                Assert.True(turnipWild.IsValid());
            }
            finally
            {
                CropCatalog.Crops.RemoveAll(c => c == carrot || c == turnip);
                Destroy(carrotWild, turnipWild, carrotLater);
                Object.Destroy(markerGo);
            }
        }
    }
}
