// Stand-in for Solbero's SettlerController local pickup sweeps (a 4 m Physics.OverlapSphere around the settler).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Picks up the wood drops near the settler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectNearbyWood()
        {
            CollectNearbyWhere(d => d.m_itemData.m_shared.m_name.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Picks up the collectable drops within 4 m that match.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectNearbyWhere(Func<ItemDrop, bool> match)
        {
            HashSet<ItemDrop> drops = new HashSet<ItemDrop>();
            foreach (Collider c in Physics.OverlapSphere(transform.position, 4f))
            {
                ItemDrop drop = c.GetComponentInParent<ItemDrop>();
                if (drop != null) drops.Add(drop);
            }
            foreach (ItemDrop drop in drops)
                if (match(drop) && Collectable(drop, false)) PickUp(drop);
        }
    }
}
