// Stand-in for Solbero's settler rest: the resident's bed claim, kept on both ZDOs (settler:
// "inn_bed"; bed: "inn_claim", "inn_claim_identity" and the Solbero owner marker 424242), and
// its sleep.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerRest
    {
        public const long SolberoBedOwner = 424242L;

        public SettlerController _settler;
        public bool _sleeping;
        /// <summary>Flat distance from home to the claimed bed, and why it was claimed.</summary>
        public float _bedDistance;
        public string _claimReason = "";

        public SettlerRest() { }

        public SettlerRest(SettlerController settler) { _settler = settler; }

        private ZDO SettlerZdo
        {
            get
            {
                ZNetView view = _settler != null ? (_settler._nview ?? _settler.GetComponent<ZNetView>()) : null;
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
        }


        /// <summary>Gives up the bed the resident holds; the bed's claim is cleared only while it
        /// is still this resident's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseBed()
        {
            ZDO own = SettlerZdo;
            if (own == null) return;
            ZDO bed = ZDOMan.instance.GetZDO(own.GetZDOID("inn_bed"));
            if (bed != null && bed.GetString("inn_claim_identity", "") == _settler.StableIdentity)
            {
                bed.Set("inn_claim", ZDOID.None);
                bed.Set("inn_claim_identity", "");
                bed.Set(ZDOVars.s_owner, 0L);
            }
            own.Set("inn_bed", ZDOID.None);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClaimBed(Bed bed, float distance, string reason)
        {
            ZDO own = SettlerZdo;
            ZNetView bedView = bed != null ? bed.GetComponentInParent<ZNetView>() : null;
            if (own == null || bedView == null || !bedView.IsValid()) return;
            ZDO bedZdo = bedView.GetZDO();
            bedZdo.Set("inn_claim", own.m_uid);
            bedZdo.Set("inn_claim_identity", _settler.StableIdentity);
            bedZdo.Set(ZDOVars.s_owner, SolberoBedOwner);
            own.Set("inn_bed", bedZdo.m_uid);
            _bedDistance = distance;
            _claimReason = reason ?? "";
        }
    }
}
