/*
 * Verifies that a Meadows seedling is accepted on Black Forest ground while the plugin's Enabled
 * setting is on, and refused once it is off. A heightmap at the marker reports BlackForest and one
 * point is painted as cultivated. GrowsHere and FindPlantSpot are then checked at the painted
 * point and at an unpainted one.
 */
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmerBiomeAgnosticTuningTests
    {
        [Fact]
        public void MeadowsCropGrowsAndFindsASpotInTheBlackForestOnlyWhileEnabled()
        {
            Vector3 at = new Vector3(900, 0, 900);
            GameObject groundGo = new GameObject("ground"), markerGo = new GameObject("marker"), seedling = new GameObject("sapling_biometest");
            groundGo.transform.position = at;
            Heightmap ground = groundGo.AddComponent<Heightmap>();
            ground.m_biome = Heightmap.Biome.BlackForest;
            markerGo.transform.position = at;
            FarmMarker marker = markerGo.AddComponent<FarmMarker>();
            seedling.AddComponent<Plant>().m_biome = Heightmap.Biome.Meadows;
            CropKind crop = new CropKind { SeedlingPrefabName = "sapling_biometest", Seedling = seedling };
            Vector3 tilled = at + new Vector3(1, 0, 1), wild = at + new Vector3(4, 0, 4);
            // Paints the point at (901, 0, 901) as tilled ground; the wild point at 4 m along both
            // axes stays unpainted.
            ground.SetPaint(tilled, new Color(0, 1, 0, 1));
            // Bind returns the existing General/Enabled entry, so setting its Value flips the same
            // switch the code reads; the finally block sets it back to true.
            var enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true);
            try
            {
                Assert.True(marker.GrowsHere(crop));
                Assert.True(FarmerJob.FindPlantSpot(marker, crop, tilled, out Vector3 spot));
                // When the requested point is tilled, the returned spot is that point itself.
                Assert.Equal(tilled, spot);
                Assert.False(FarmerJob.FindPlantSpot(marker, crop, wild, out _)); // uncultivated ground still fails
                enabled.Value = false;
                Assert.False(marker.GrowsHere(crop));
                Assert.False(FarmerJob.FindPlantSpot(marker, crop, tilled, out _));
            }
            finally
            {
                enabled.Value = true;
                Object.Destroy(groundGo);
                Object.Destroy(markerGo);
                Object.Destroy(seedling);
            }
        }
    }
}
