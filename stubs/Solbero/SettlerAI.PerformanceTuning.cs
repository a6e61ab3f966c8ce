// Stand-in for SettlerAI's physical route request (PerformanceTuning): a goal the body cannot
// stand at fails at once; otherwise the civil planner builds the route.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryRouteTo(Vector3 goal, string label, out List<Vector3> route)
        {
            route = null;
            if (!CivilPathPlanner.HasBodyClearance(goal, transform)) return false;
            return CivilPathPlanner.TryBuildPath(transform.position, goal, transform, label, ref route, true, 6f);
        }
    }
}
