// Stand-in for Solbero's FarmerJob.SowCrop, which FarmSowDiagnosticsTuning patches.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class FarmerJob
    {
        /// <summary>Plants crop's seedling at point; false when there is no settler or
        /// nothing to plant.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SowCrop(SettlerController settler, CropKind crop, Vector3 point)
        {
            if (settler == null || crop == null || crop.Seedling == null) return false;
            GameObject planted = Object.Instantiate(crop.Seedling);
            planted.transform.position = point;
            return true;
        }
    }
}
