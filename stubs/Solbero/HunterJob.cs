// Stand-in for Solbero's hunter job (Solbero.Jobs.HunterJob): the scan for a creature that fell
// (died) near a point, which HotpathAuditTuning times. Nothing else in the stand-ins hunts by it.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public class HunterJob
    {
        /// <summary>A dead creature lies within radius of the point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SomethingFellAt(Vector3 point, float radius)
        {
            foreach (Character creature in Character.GetAllCharacters())
                if (creature != null && creature.IsDead() && Vector3.Distance(creature.transform.position, point) <= radius) return true;
            return false;
        }
    }
}
