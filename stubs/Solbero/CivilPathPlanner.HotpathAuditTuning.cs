// Stand-in for the planner's synchronous route check (timed by HotpathAuditTuning as nav.HasRouteSync).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class CivilPathPlanner
    {
        /// <summary>True when a complete physical route from one point to the other exists now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasRoute(Vector3 from, Vector3 to, Transform mover)
        {
            List<Vector3> path = null;
            return TryBuildPath(from, to, mover, "route check", ref path, false, 4f);
        }
    }
}
