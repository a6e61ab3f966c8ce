// Stand-in for Solbero's CropKind: the seedling prefab that sowing plants.
using UnityEngine;

namespace Solbero
{
    public partial class CropKind
    {
        /// <summary>The prefab planted (named SeedlingPrefabName).</summary>
        public GameObject Seedling;
    }
}
