// Stand-in for Solbero's settlement-footprint route check on SettlerAI (RouteContainmentTuning).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI
    {
        /// <summary>The settlement footprint a vanilla route is expected to stay inside.</summary>
        public Vector3 FootprintCenter;
        public float FootprintRadius = 40f;

        /// <summary>True when a corner of the vanilla path, or the goal, leaves the footprint.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool VanillaRouteWanders(Vector3 goal)
        {
            if (Utils.DistanceXZ(goal, FootprintCenter) > FootprintRadius) return true;
            foreach (Vector3 corner in m_path)
                if (Utils.DistanceXZ(corner, FootprintCenter) > FootprintRadius) return true;
            return false;
        }
    }
}
