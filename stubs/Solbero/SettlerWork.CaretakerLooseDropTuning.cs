// Stand-in for Solbero's SettlerWork: checking a work target before a settler walks to it.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerWork
    {
        /// <summary>The point the settler is sent to for target. Work is not done inside the
        /// settlement's collection area: a WorkTarget there sends the settler to the Frithstone
        /// over its home (or to its home) instead.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 AcceptTarget(SettlerController settler, Vector3 target, TargetKind kind, string member, string reason)
        {
            if (kind != TargetKind.WorkTarget || !settler.InSettlementCollectionArea(target)) return target;
            Frithstone stone = Frithstone.Instances.FirstOrDefault(f => f != null && f.isActiveAndEnabled && f.CoversPoint(settler.HomePosition, 0f));
            return stone != null ? stone.transform.position : settler.HomePosition;
        }
    }
}
