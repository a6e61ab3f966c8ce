// Stand-in for Solbero's CivilPathPlanner: projects points onto walkable ground and checks that a route is clear.
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Solbero
{
    public partial class CivilPathPlanner
    {
        /// <summary>The walkable point nearest the desired one (within 2 m).</summary>
        public static bool TryProjectWalkPoint(Vector3 desired, Transform mover, out Vector3 point, bool strict)
        {
            point = desired;
            if (!NavMesh.SamplePosition(desired, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return false;
            point = hit.position;
            return true;
        }

        /// <summary>True if a path exists and no solid collider blocks any of its legs (creatures,
        /// which move, do not); a blocked path is checked once more by the physical planner,
        /// which may find its way around (a 4 ms search).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasRoute(Vector3 from, Vector3 to, Pathfinding.AgentType agentType)
        {
            List<Vector3> path = new List<Vector3>();
            if (Pathfinding.instance == null || !Pathfinding.instance.GetPath(from, to, path, agentType)) return false;
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 leg = path[i] - path[i - 1];
                if (leg.magnitude > 0.001f && Physics.RaycastAll(path[i - 1], leg, leg.magnitude, ~0, QueryTriggerInteraction.Ignore)
                        .Any(h => h.collider.GetComponentInParent<Character>() == null))
                {
                    List<Vector3> around = null;
                    return TryBuildPath(from, to, null, "route check", ref around, false, 4f);
                }
            }
            return true;
        }
    }
}
