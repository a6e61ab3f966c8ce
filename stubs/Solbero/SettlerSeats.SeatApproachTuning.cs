// Stand-in for Solbero's SettlerSeats: reserving a chair for a settler and giving up on sitting.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerSeats
    {
        /// <summary>Which settler holds each reserved chair.</summary>
        public static readonly Dictionary<Chair, ZDOID> SeatReservations = new Dictionary<Chair, ZDOID>();

        public SettlerController _settler;
        public readonly HashSet<Chair> _blacklist = new HashSet<Chair>();
        public bool _waitingSitting;

        public bool SeatBlacklisted(Chair chair) { return _blacklist.Contains(chair); }

        /// <summary>Reserves the chair for this settler; null if another settler holds it.</summary>
        public Chair Claim(Chair chair)
        {
            ZDOID me = _settler.MyZdoid;
            if (SeatReservations.TryGetValue(chair, out ZDOID holder) && holder != me) return null;
            SeatReservations[chair] = me;
            return chair;
        }

        /// <summary>Reserves the nearest usable chair in the settlement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Chair ReserveBestSeat()
        {
            Vector3 from = _settler.transform.position;
            foreach (Chair chair in Object.FindObjectsByType<Chair>(FindObjectsSortMode.None).OrderBy(c => Vector3.Distance(c.transform.position, from)))
            {
                if (!_settler.InSettlementArea(chair.transform.position) || SeatBlacklisted(chair)) continue;
                Chair claimed = Claim(chair);
                if (claimed != null) return claimed;
            }
            return null;
        }

        /// <summary>Gives up waiting for a seat and stands up from any meal chair.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopWaitingSit()
        {
            _waitingSitting = false;
            _settler.Meals.ReleaseMealSeat();
        }
    }
}
