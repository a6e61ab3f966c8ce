// Stand-in for Solbero's ChopTarget.ClosestPoint: where a lumberjack aims.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class ChopTarget
    {
        /// <summary>The nearest point on any of the target's colliders, else its centre.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 ClosestPoint(Vector3 from)
        {
            Vector3 best = Center;
            float bestDistance = float.MaxValue;
            if (_go == null) return best;
            foreach (Collider c in _go.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                Vector3 p = c.ClosestPoint(from);
                float d = (p - from).sqrMagnitude;
                if (d < bestDistance) { best = p; bestDistance = d; }
            }
            return best;
        }
    }
}
