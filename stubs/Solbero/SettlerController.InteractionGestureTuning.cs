// Stand-in for Solbero's SettlerController: its pack, the interact animation and the item transfers that may play it.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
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

        /// <summary>Moves up to amount of the named item from the pack into the container; returns the count moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int DepositInventoryItem(Container storage, string sharedName, int amount)
        {
            int moved = 0;
            foreach (ItemDrop.ItemData item in _inv.GetAllItems().Where(i => i.m_shared.m_name == sharedName).ToArray())
            {
                int take = System.Math.Min(amount - moved, item.m_stack);
                if (take <= 0) break;
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = take;
                if (!storage.GetInventory().AddItem(part)) break;
                _inv.RemoveItem(item, take);
                moved += take;
            }
            return moved;
        }

        /// <summary>Picks a pickable and puts what it gives into the pack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PickHarvest(Pickable pickable)
        {
            ItemDrop drop = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            if (drop == null || !pickable.CanBePicked()) return false;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = pickable.m_amount;
            if (!_inv.AddItem(item)) return false;
            pickable.SetPicked(true);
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
