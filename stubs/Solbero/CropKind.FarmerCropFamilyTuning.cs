// Stand-in for Solbero's CropKind: the fields FarmerCropFamilyTuning (and stock CyclePartner) read.
using System.Collections.Generic;

namespace Solbero
{
    public partial class CropKind
    {
        /// <summary>The prefab planted for this crop, e.g. "sapling_carrot".</summary>
        public string SeedlingPrefabName;
        /// <summary>The item (shared name) consumed to plant it.</summary>
        public string SeedName;
        /// <summary>The item (shared names) a harvest yields.</summary>
        public List<string> DropNames = new List<string>();
    }
}
