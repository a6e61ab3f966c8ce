// Stand-in for Solbero's FarmerJob field checks (crops in the ground, standing near a point, room
// to grow), which HotpathAuditTuning times.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class FarmerJob
    {
        /// <summary>How many growing plants stand within radius of center.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CropsInGround(Vector3 center, float radius)
        {
            int count = 0;
            foreach (Plant plant in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
                if (Utils.DistanceXZ(plant.transform.position, center) <= radius) count++;
            return count;
        }

        /// <summary>The settler stands within range of the point (flat).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool StandingNear(SettlerController settler, Vector3 point, float range)
        {
            return settler != null && Utils.DistanceXZ(settler.transform.position, point) <= range;
        }

        /// <summary>No solid collider is within radius of the spot, above the ground.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasGameGrowSpace(Vector3 spot, float radius)
        {
            foreach (Collider c in Physics.OverlapSphere(spot + Vector3.up * radius, radius))
                if (!c.isTrigger) return false;
            return true;
        }
    }
}
