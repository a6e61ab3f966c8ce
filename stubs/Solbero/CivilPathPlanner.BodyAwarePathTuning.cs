// Stand-in for the planner's body probes (BodyAwarePathTuning): a settler-sized sphere must
// find no solid collider, other than the mover's own, where the body would stand.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class CivilPathPlanner
    {
        /// <summary>True when nothing solid but the mover itself is within the body probe.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasBodyClearance(Vector3 point, Transform mover)
        {
            float radius = 0.34f;
            return Blockers(point + Vector3.up * 1f, radius, mover).Count == 0;
        }

        /// <summary>True when the body probes at knee and chest height are blocked, and only by doors.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BlockedOnlyByDoor(Vector3 point, Transform mover)
        {
            List<Collider> blockers = Blockers(point + Vector3.up * 0.5f, 0.34f, mover);
            blockers.AddRange(Blockers(point + Vector3.up * 1.2f, 0.34f, mover));
            if (blockers.Count == 0) return false;
            foreach (Collider c in blockers)
                if (c.GetComponentInParent<Door>() == null) return false;
            return true;
        }

        private static List<Collider> Blockers(Vector3 center, float radius, Transform mover)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Physics.OverlapSphere(center, radius))
                if (!c.isTrigger && (mover == null || !c.transform.IsChildOf(mover.root))) found.Add(c);
            return found;
        }
    }
}
