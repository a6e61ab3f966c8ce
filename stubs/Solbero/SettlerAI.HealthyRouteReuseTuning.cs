// Stand-in for Solbero's SettlerAI: the door route (the walk up to and through a door), the
// navigation flags, and the upkeep of the active recovery and door routes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>A route up to a door and through it, kept until ExpiresAt.</summary>
        public class DoorRoute
        {
            public List<Vector3> Approach = new List<Vector3>();
            public int ApproachIndex;
            public float ExpiresAt;
        }

        /// <summary>Set while the last path search failed.</summary>
        public bool _pathFailing;
        /// <summary>Set while something other than the settler's own job steers it.</summary>
        public bool _navigationOverride;

        /// <summary>Walks the recovery route: drops it once expired or walked, else steers to
        /// its current point (advancing within 0.5 m of it).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MaintainRecoveryRoute()
        {
            RecoveryRoute route = _recoveryRoute;
            if (route == null) return;
            if (route.Index < route.Points.Count && Utils.DistanceXZ(transform.position, route.Points[route.Index]) < 0.5f) route.Index++;
            if (Time.time > route.ExpiresAt || route.Index >= route.Points.Count)
            {
                _recoveryRoute = null;
                return;
            }
            _moveTarget = route.Points[route.Index];
        }

        /// <summary>Walks the door route the same way.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MaintainDoorRoute()
        {
            DoorRoute route = _doorRoute;
            if (route == null) return;
            if (route.ApproachIndex < route.Approach.Count && Utils.DistanceXZ(transform.position, route.Approach[route.ApproachIndex]) < 0.5f) route.ApproachIndex++;
            if (Time.time > route.ExpiresAt || route.ApproachIndex >= route.Approach.Count)
            {
                _doorRoute = null;
                return;
            }
            _moveTarget = route.Approach[route.ApproachIndex];
        }
    }
}
