/*
 * Covers three lookups: FindRipest scanning pickables near a field, fiddlehead crops being hidden
 * from Find and from the crop choices, and FarmMarker.Sowable offering crops without seeds. Pick
 * creates bare pickables along x from a fixed field centre. Each test adds its crops to the shared
 * catalog and removes them, along with its objects, in finally.
 */
using System.Collections.Generic;
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmerHotpathTuningTests
    {
        private static readonly Vector3 Field = new Vector3(-700, 0, 700);

        private static Pickable Pick(string name, float x)
        {
            GameObject go = new GameObject(name);
            go.transform.position = Field + new Vector3(x, 0, 0);
            // A plain pickable with no network view; the caller sets its respawn time and picked
            // state.
            return go.AddComponent<Pickable>();
        }

        [Fact]
        public void FindRipestAsksEachPickableOnceAndAlsoTakesAWildRenewable()
        {
            CropKind turnip = new CropKind { SeedlingPrefabName = "sapling_hotturnip", RipeForms = { "Pickable_HotTurnip" } };
            CropKind carrot = new CropKind { SeedlingPrefabName = "sapling_hotcarrot", RipeForms = { "Pickable_HotCarrot" } };
            // ripe is a carrot ripe form at 2 m, and wild is an unlisted renewable at 3 m; both
            // lie inside the 10 m search radius.
            Pickable ripe = Pick("Pickable_HotCarrot(Clone)", 2), wild = Pick("Pickable_HotRaspberry", 3);
            CropCatalog.Crops.AddRange(new[] { turnip, carrot });
            try
            {
                wild.m_respawnTimeMinutes = 30f;
                wild.SetPicked(true);
                // Two crops are passed, yet m_pickChecks must show that ripe's picked state was
                // read only once.
                Assert.Same(ripe, FarmerJob.FindRipest(Field, 10f, new List<CropKind> { turnip, carrot }));
                Assert.Equal(1, ripe.m_pickChecks); // stock: once per configured crop
                // The states are swapped, so ripe is picked and wild is not, and only turnip is
                // asked for; FindRipest is still expected to return the off-crop wild renewable.
                ripe.SetPicked(true);
                wild.SetPicked(false);
                Assert.Same(wild, FarmerJob.FindRipest(Field, 10f, new List<CropKind> { turnip }));
                wild.m_respawnTimeMinutes = 0f; // a crop that does not regrow is no cleanup target
                // With wild no longer renewable and ripe picked, nothing qualifies and the result
                // is null.
                Assert.Null(FarmerJob.FindRipest(Field, 10f, new List<CropKind> { turnip }));
            }
            finally
            {
                CropCatalog.Crops.RemoveAll(c => c == turnip || c == carrot);
                Object.Destroy(ripe.gameObject);
                Object.Destroy(wild.gameObject);
            }
        }

        [Fact]
        public void FiddleheadCropsAreHiddenFromFindAndTheCropChoices()
        {
            // The fern is marked only by its label $crop_FiddleHead; the bean has no label at all.
            CropKind fern = new CropKind { SeedlingPrefabName = "sapling_hotfern", Label = "$crop_FiddleHead" }, bean = new CropKind { SeedlingPrefabName = "sapling_hotbean" };
            CropCatalog.Crops.AddRange(new[] { fern, bean });
            try
            {
                Assert.Null(CropCatalog.Find("sapling_hotfern"));
                Assert.Same(bean, CropCatalog.Find("sapling_hotbean"));
                // The fern must be missing from the AvailableTo list as well as from Find, while
                // the bean appears in both.
                List<CropKind> choices = CropCatalog.AvailableTo(null);
                Assert.Contains(bean, choices);
                Assert.DoesNotContain(fern, choices);
            }
            finally { CropCatalog.Crops.RemoveAll(c => c == fern || c == bean); }
        }

        [Fact]
        public void EveryCropIsSowableWithoutSeedsWhileEnabled()
        {
            GameObject markerGo = new GameObject("marker");
            FarmMarker marker = markerGo.AddComponent<FarmMarker>();
            // The bean needs seeds named $item_sowbeanseeds, and Sowable is called with null. The
            // bean is listed only while Enabled is on.
            CropKind bean = new CropKind { SeedlingPrefabName = "sapling_sowbean", SeedName = "$item_sowbeanseeds" };
            CropCatalog.Crops.Add(bean);
            var enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            try
            {
                Assert.Contains(bean, marker.Sowable(null));
                enabled.Value = false;
                Assert.DoesNotContain(bean, marker.Sowable(null));
            }
            finally
            {
                enabled.Value = true;
                CropCatalog.Crops.Remove(bean);
                Object.Destroy(markerGo);
            }
        }
    }
}
