// Stand-in for Solbero's SettlerController: its pack, the interact animation and the item transfers that may play it.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The settler's pack.</summary>
        public Inventory _inv = new Inventory("Settler", null, 8, 4);

        public int InventoryItemCount(string name) { return _inv.CountItems(name); }

        /// <summary>Plays the stock "interact" animation.</summary>
        public void PlayInteractionGesture()
        {
            ZSyncAnimation anim = GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetTrigger("interact");
        }

        /// <summary>Moves the whole pack into the container; returns the number of items moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int DepositInto(Container storage)
        {
            int moved = 0;
            foreach (ItemDrop.ItemData item in _inv.GetAllItems().ToArray())
            {
                int stack = item.m_stack;
                storage.GetInventory().MoveItemToThis(_inv, item);
                if (!_inv.ContainsItem(item)) moved += stack;
            }
            return moved;
        }

        /// <summary>Takes a loose item into the pack and removes it from the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryPickup(ItemDrop drop, bool autoEquip)
        {
            if (drop == null || !_inv.CanAddItem(drop.m_itemData)) return false;
            _inv.AddItem(drop.m_itemData);
            Destroy(drop.gameObject);
            return true;
        }

        /// <summary>Restores every worn tool in the pack to full durability.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RepairAllTools()
        {
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
                if (item.m_shared.m_useDurability) item.m_durability = item.m_shared.m_maxDurability;
        }
    }
}
