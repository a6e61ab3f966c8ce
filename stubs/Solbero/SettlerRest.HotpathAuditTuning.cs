// Stand-in for Solbero's settler rest: making sure the resident holds a bed, which
// HotpathAuditTuning times.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerRest
    {
        /// <summary>A resident without a bed claims the free bed nearest its home in the settlement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnsureBed()
        {
            ZDO own = SettlerZdo;
            if (own == null || own.GetZDOID("inn_bed") != ZDOID.None) return;
            Bed best = null;
            float bestDistance = float.MaxValue;
            foreach (Bed bed in Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
            {
                ZNetView view = bed.GetComponentInParent<ZNetView>();
                float distance = Utils.DistanceXZ(bed.transform.position, _settler.HomePosition);
                if (view == null || !view.IsValid() || view.GetZDO().GetZDOID("inn_claim") != ZDOID.None
                    || !_settler.InSettlementArea(bed.transform.position) || distance >= bestDistance) continue;
                best = bed;
                bestDistance = distance;
            }
            if (best != null) ClaimBed(best, bestDistance, "nearest free");
        }
    }
}
