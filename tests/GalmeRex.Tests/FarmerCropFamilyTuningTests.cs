/*
 * Tests CropCatalog.CyclePartner, which pairs a seed-stage crop with a grown crop of the same
 * planting item. Crop builds entries with only a seedling prefab and a seed name. The entries are
 * added to the shared catalog and each test removes them again. The second test covers a
 * reciprocal drop cycle taking priority, a case difference, two candidates and the Enabled switch.
 */
using GalmeRex.Example;
using Solbero;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmerCropFamilyTuningTests
    {
        /// <summary>
        /// Only SeedlingPrefabName and SeedName are set; every other field keeps the CropKind
        /// default.
        /// </summary>
        private static CropKind Crop(string seedling, string seedName) { return new CropKind { SeedlingPrefabName = seedling, SeedName = seedName }; }

        [Fact]
        public void SeedStageAndGrownCropOfTheSamePlantingItemArePartners()
        {
            // Both crops share the planting item RoseSeeds, and the pairing is expected to hold in
            // both directions.
            CropKind seed = Crop("sapling_seedrose", "RoseSeeds"), rose = Crop("Sapling_Rose", "RoseSeeds");
            CropCatalog.Crops.AddRange(new[] { seed, rose });
            try
            {
                Assert.Same(rose, CropCatalog.CyclePartner(seed));
                Assert.Same(seed, CropCatalog.CyclePartner(rose));
            }
            finally { CropCatalog.Crops.RemoveAll(c => c == seed || c == rose); }
        }

        [Fact]
        public void StockPartnerAmbiguityItemCaseAndDisabledPluginKeepTheStockResult()
        {
            CropKind seed = Crop("sapling_seedrose", "RoseSeeds"), rose = Crop("sapling_rose", "roseseeds"), rose2 = Crop("sapling_Rose", "RoseSeeds"), rose3 = Crop("rose", "RoseSeeds");
            // carrot drops the item seedCarrot plants, and seedCarrot drops the item carrot
            // plants, which forms a reciprocal cycle; sameItem shares carrot's planting item.
            CropKind carrot = Crop("sapling_carrot", "$item_carrotseeds"), seedCarrot = Crop("sapling_seedcarrot", "$item_carrot"), sameItem = Crop("sapling_seedcarrot", "$item_carrotseeds");
            carrot.DropNames.Add("$item_carrot");
            seedCarrot.DropNames.Add("$item_carrotseeds");
            CropCatalog.Crops.AddRange(new[] { seed, rose, carrot, sameItem, seedCarrot });
            var enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            try
            {
                Assert.Same(seedCarrot, CropCatalog.CyclePartner(carrot)); // stock reciprocal cycle wins over the same-item seed stage
                // rose's item "roseseeds" differs from RoseSeeds only in case, so seed has no
                // partner yet.
                Assert.Null(CropCatalog.CyclePartner(seed)); // planting item compared case-sensitively
                CropCatalog.Crops.Add(rose2);
                // rose2 matches the item exactly and is the only candidate, so it becomes the
                // partner.
                Assert.Same(rose2, CropCatalog.CyclePartner(seed));
                CropCatalog.Crops.Add(rose3);
                Assert.Null(CropCatalog.CyclePartner(seed)); // two grown candidates: ambiguous
                CropCatalog.Crops.Remove(rose3);
                enabled.Value = false;
                // With rose3 removed, rose2 is again the only candidate, so this null comes from
                // Enabled being off.
                Assert.Null(CropCatalog.CyclePartner(seed));
            }
            finally
            {
                enabled.Value = true;
                CropCatalog.Crops.RemoveAll(c => c == seed || c == rose || c == rose2 || c == rose3 || c == carrot || c == seedCarrot || c == sameItem);
            }
        }
    }
}
