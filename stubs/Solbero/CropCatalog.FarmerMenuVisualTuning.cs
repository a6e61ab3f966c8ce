// Stand-in for Solbero's CropCatalog look-ups the farm panel uses (Find, AvailableTo).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class CropCatalog
    {
        /// <summary>The crop planted as the prefab seedling, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CropKind Find(string seedling)
        {
            for (int i = 0; i < Crops.Count; i++)
                if (Crops[i] != null && Crops[i].SeedlingPrefabName == seedling) return Crops[i];
            return null;
        }

        /// <summary>A fresh list of the crops player may choose for a field (the stand-in has
        /// no recipe knowledge, so every registered crop).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<CropKind> AvailableTo(Player player)
        {
            return new List<CropKind>(Crops);
        }
    }
}
