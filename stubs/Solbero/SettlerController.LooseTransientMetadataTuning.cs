// Stand-in for Solbero's settler controller: picking a loose item up into the settler's inventory.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Takes the loose item into the inventory, as it is (custom data included), and
        /// removes the drop from the world. False when there is nothing to take or no room.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryPickup(ItemDrop drop, bool quiet)
        {
            if (drop == null || drop.m_itemData == null || !_inv.AddItem(drop.m_itemData)) return false;
            Object.Destroy(drop.gameObject);
            return true;
        }
    }
}
