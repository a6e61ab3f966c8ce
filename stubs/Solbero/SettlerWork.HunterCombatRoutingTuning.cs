// Stand-in for Solbero's SettlerWork: whether a work destination is within a settler's reach.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerWork
    {
        /// <summary>A destination counts as reachable within MaxEngage of the settler (flat).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Reachable(SettlerController settler, Vector3 destination, TargetKind kind)
        {
            return settler != null && Utils.DistanceXZ(settler.transform.position, destination) <= SettlerController.MaxEngage;
        }
    }
}
