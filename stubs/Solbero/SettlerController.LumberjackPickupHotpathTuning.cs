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

    }
}
