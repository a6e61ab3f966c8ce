// Stand-in for Solbero's FarmMarker.GrowsHere, which FarmerBiomeAgnosticTuning patches.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class FarmMarker
    {
        /// <summary>Whether crop's plant grows in the biome of the ground under this marker
        /// (a crop without a Plant grows anywhere).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GrowsHere(CropKind crop)
        {
            Plant plant = crop != null && crop.Seedling != null ? crop.Seedling.GetComponent<Plant>() : null;
            if (plant == null) return true;
            Heightmap ground = Heightmap.FindHeightmap(transform.position);
            return ground != null && (plant.m_biome & ground.GetBiome(transform.position)) != 0;
        }
    }
}
