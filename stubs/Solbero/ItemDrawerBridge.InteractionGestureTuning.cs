// Stand-in for Solbero's ItemDrawerBridge: moves items between a pack and an item drawer (kg_ItemDrawers).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class ItemDrawerBridge
    {
        /// <summary>A drawer and the count it holds.</summary>
        public partial class Target
        {
            public Component Drawer;
            public int Amount { get; set; }
        }

        /// <summary>Moves up to amount of the named item from the pack into the drawer; returns the count moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Deposit(Inventory from, Target target, string sharedName, string prefabName, int amount, int quality)
        {
            int moved = Math.Min(amount, from.CountItems(sharedName));
            if (moved <= 0) return 0;
            from.RemoveItem(sharedName, moved);
            target.Amount += moved;
            return moved;
        }
    }
}
