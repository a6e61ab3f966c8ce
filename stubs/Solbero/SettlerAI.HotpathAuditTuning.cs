// Stand-in for Solbero's SettlerAI: the probe for a shut door in front of the settler, which
// HotpathAuditTuning times.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI
    {
        /// <summary>Opens the nearest door within 2 m in front of the settler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryOpenDoorAhead()
        {
            Door best = null;
            float bestDistance = 2f;
            foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                Vector3 to = door.transform.position - transform.position;
                float distance = Utils.DistanceXZ(door.transform.position, transform.position);
                if (distance <= bestDistance && Vector3.Dot(to, transform.forward) > 0f) { best = door; bestDistance = distance; }
            }
            return best != null && TryOpenDoor(best);
        }
    }
}
