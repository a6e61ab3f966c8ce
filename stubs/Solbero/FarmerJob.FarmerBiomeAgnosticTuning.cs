// Stand-in for Solbero's FarmerJob.FindPlantSpot, which FarmerBiomeAgnosticTuning transpiles
// (its two Plant.m_biome reads).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class FarmerJob
    {
        /// <summary>Checks near as a spot to plant crop in marker's field: there must be ground,
        /// the crop's plant must grow in its biome, and the ground must be cultivated.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FindPlantSpot(FarmMarker marker, CropKind crop, Vector3 near, out Vector3 spot)
        {
            spot = near;
            if (marker == null || crop == null) return false;
            Heightmap ground = Heightmap.FindHeightmap(near);
            if (ground == null) return false;
            Plant plant = crop.Seedling != null ? crop.Seedling.GetComponent<Plant>() : null;
            Heightmap.Biome here = ground.GetBiome(near);
            if (plant != null && plant.m_biome != Heightmap.Biome.None && (plant.m_biome & here) == 0) return false;
            return ground.GetPaintMask(near).g > 0.5f;
        }
    }
}
