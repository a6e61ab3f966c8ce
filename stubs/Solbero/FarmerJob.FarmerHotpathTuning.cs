// Stand-in for Solbero's FarmerJob ripe-crop search (FindRipest, IsSameCropFamily, IsSameCrop),
// which FarmerHotpathTuning patches and transpiles (one CanBePicked and one IsSameCropFamily
// call in FindRipest).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class FarmerJob
    {
        /// <summary>The nearest pickable within radius of center that can be picked and belongs
        /// to one of crops' families; null if none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pickable FindRipest(Vector3 center, float radius, List<CropKind> crops)
        {
            Pickable best = null;
            float bestDistance = float.MaxValue;
            Pickable[] pickables = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None);
            foreach (CropKind crop in crops)
            {
                foreach (Pickable pickable in pickables)
                {
                    float distance = Utils.DistanceXZ(pickable.transform.position, center);
                    if (distance > radius || distance >= bestDistance) continue;
                    if (!pickable.CanBePicked() || !IsSameCropFamily(pickable, crop)) continue;
                    best = pickable;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>Whether pickable is a ripe form of crop or of crop's cycle partner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSameCropFamily(Pickable pickable, CropKind crop)
        {
            if (IsSameCrop(pickable, crop)) return true;
            CropKind partner = CropCatalog.CyclePartner(crop);
            return partner != null && IsSameCrop(pickable, partner);
        }

        /// <summary>Whether pickable's prefab (its root's name without "(Clone)") is one of crop's
        /// ripe forms.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSameCrop(Pickable pickable, CropKind crop)
        {
            if (pickable == null || crop == null) return false;
            return crop.RipeForms.Contains(pickable.transform.root.name.Replace("(Clone)", "").Trim());
        }
    }
}
