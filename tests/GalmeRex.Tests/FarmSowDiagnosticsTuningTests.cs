/*
 * Checks the log line written by FarmerJob.SowCrop. A crop with a seedling object is planted, its
 * clone is found by name, and the log must name the prefab and the position with two decimals. A
 * crop without a seedling makes SowCrop return false and write no planting line.
 */
using System.Linq;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmSowDiagnosticsTuningTests
    {
        [Fact]
        public void SuccessfulSowLogsCropAndPositionAndFailedSowLogsNothing()
        {
            // The seedling object serves as the prefab; the planted copy is later looked up under
            // the "(Clone)" name that Unity gives instantiated copies.
            GameObject settler = new GameObject("settler", typeof(SettlerController)), seedling = new GameObject("sapling_sowtest");
            CropKind crop = new CropKind { SeedlingPrefabName = "sapling_sowtest", Seedling = seedling }, bare = new CropKind { SeedlingPrefabName = "sapling_sowbare" };
            GameObject planted = null;
            try
            {
                FarmerJob job = new FarmerJob();
                Assert.True(job.SowCrop(settler.GetComponent<SettlerController>(), crop, new Vector3(1, 2, 3)));
                planted = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).First(g => g.name == "sapling_sowtest(Clone)");
                Assert.True(HostFixture.Logged("[FARM-SOW] planted sapling_sowtest at (1.00, 2.00, 3.00)."));
                // bare has no Seedling set, so sowing it fails and must not be logged as planted.
                Assert.False(job.SowCrop(settler.GetComponent<SettlerController>(), bare, Vector3.zero));
                Assert.False(HostFixture.Logged("[FARM-SOW] planted sapling_sowbare"));
            }
            finally
            {
                Object.Destroy(settler);
                Object.Destroy(seedling);
                Object.Destroy(planted);
            }
        }
    }
}
