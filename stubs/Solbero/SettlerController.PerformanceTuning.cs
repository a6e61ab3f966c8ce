// Stand-in for the settler controller's scene searches (PerformanceTuning): the forager's
// nearest pickable and the caretaker's nearest loose drop, read from the shared scene cache.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        public const float SearchRadius = 40f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindForageTarget(out Pickable target)
        {
            target = null;
            float best = SearchRadius;
            foreach (Pickable p in SceneObjectCache.Get<Pickable>(1f))
            {
                if (p == null || !p.CanBePicked()) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d <= best) { best = d; target = p; }
            }
            return target != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop FindNearestCaretakerDrop()
        {
            ItemDrop nearest = null;
            float best = SearchRadius;
            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                if (drop == null) continue;
                float d = Vector3.Distance(drop.transform.position, transform.position);
                if (d <= best) { best = d; nearest = drop; }
            }
            return nearest;
        }
    }
}
