// Stand-in for Solbero's ItemDrawerBridge: moves items between a pack and an item drawer (kg_ItemDrawers).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public static partial class ItemDrawerBridge
    {
        /// <summary>Moves up to amount of the named item from the pack into the drawer; returns the count moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Deposit(Inventory from, Target target, string sharedName, string prefabName, int amount, int quality)
        {
            int moved = Math.Min(amount, from.CountItems(sharedName));
            if (moved <= 0) return 0;
            if (target.Item == null) target.Item = from.GetAllItems().First(i => i.m_shared.m_name == sharedName).Clone();
            from.RemoveItem(sharedName, moved);
            target.Amount += moved;
            return moved;
        }

        /// <summary>Moves up to amount of the drawer's item into the pack; returns the count moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Withdraw(Inventory to, Target target, string sharedName, int amount)
        {
            int moved = Math.Min(amount, target.Amount);
            if (moved <= 0 || target.Item == null || target.Item.m_shared.m_name != sharedName) return 0;
            ItemDrop.ItemData item = target.Item.Clone();
            item.m_stack = moved;
            if (!to.AddItem(item)) return 0;
            target.Amount -= moved;
            return moved;
        }
    }
}
