// Stand-in for Solbero's SettlerController: distances and the forage target search.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>A pickable that can be picked now and yields an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsForageTarget(Pickable pickable)
        {
            return pickable != null && pickable.m_itemPrefab != null && pickable.CanBePicked();
        }

        /// <summary>The nearest forage target in the scene, from the shared scene cache (at most
        /// 1 s old).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindForageTarget(out Pickable target)
        {
            target = null;
            float best = float.MaxValue;
            foreach (Pickable p in SceneObjectCache.Get<Pickable>(1f))
            {
                if (p == null || !IsForageTarget(p)) continue;
                float d = DistanceTo3D(p.transform.position);
                if (d < best) { best = d; target = p; }
            }
            return target != null;
        }
    }
}
