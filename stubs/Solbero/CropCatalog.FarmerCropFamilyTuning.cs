// Stand-in for Solbero's CropCatalog.CyclePartner, which FarmerCropFamilyTuning patches.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class CropCatalog
    {
        /// <summary>The crop that alternates with kind: the one other crop that yields kind's
        /// planting item and is planted with an item kind yields (a reciprocal cycle); null if
        /// none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CropKind CyclePartner(CropKind kind)
        {
            if (kind == null) return null;
            foreach (CropKind other in Crops)
            {
                if (other == null || other == kind) continue;
                if (other.DropNames.Contains(kind.SeedName) && kind.DropNames.Contains(other.SeedName)) return other;
            }
            return null;
        }
    }
}
