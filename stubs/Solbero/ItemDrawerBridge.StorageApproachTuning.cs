// Stand-in for Solbero's ItemDrawerBridge: the drawers mod's component type and whether a settler can reach a drawer.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public static partial class ItemDrawerBridge
    {
        /// <summary>The drawers mod's drawer component (the mod is present in this stand-in).</summary>
        private static Type _drawerComponentType = typeof(kg_ItemDrawers.DrawerComponent);

        /// <summary>True if the drawer is within reach of the settler's feet or of its chest (1.2 m up).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanReach(SettlerController settler, Target target, float reach)
        {
            Vector3 feet = settler.transform.position;
            Vector3 drawer = target.Position;
            return Vector3.Distance(feet, drawer) <= reach || Vector3.Distance(feet + Vector3.up * 1.2f, drawer) <= reach;
        }
    }
}
