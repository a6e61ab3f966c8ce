// Stand-in for Solbero's Frithstone: finding the stone a resident belongs to.
using UnityEngine;

namespace Solbero
{
    public partial class Frithstone
    {
        /// <summary>The nearest live stone of that owner whose area holds the point, or null.</summary>
        public static Frithstone FindFor(Vector3 center, long ownerId)
        {
            Frithstone best = null;
            float bestDistance = float.MaxValue;
            foreach (Frithstone stone in Instances)
            {
                if (stone == null || stone.OwnerId != ownerId) continue;
                float distance = Vector3.Distance(stone.transform.position, center);
                if (distance <= stone.Radius && distance < bestDistance) { best = stone; bestDistance = distance; }
            }
            return best;
        }
    }
}
