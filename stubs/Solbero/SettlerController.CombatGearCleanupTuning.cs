// Stand-in for Solbero's settler controller: the storage and gear-restock members (network view,
// combat flag, gear restock, withdrawing, walking to a chest, holding still, status, the
// per-frame update) that CombatGearCleanupTuning binds.
using System.Linq;
using System.Runtime.CompilerServices;
using System;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Where the resident is walking to, if anywhere.</summary>
        public Vector3? _moveTarget;
        public bool _running;
        /// <summary>The status line shown over the resident.</summary>
        public string _status = "";

        /// <summary>Walking speed, metres per second.</summary>
        public const float WalkSpeed = 4f;

        /// <summary>True while a fight steers the resident.</summary>
        public bool CombatOwnsMovement { get; set; }

        /// <summary>The resident's frame: it walks toward its move target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (_moveTarget == null) return;
            Vector3 to = _moveTarget.Value - transform.position;
            float step = (_running ? 2f : 1f) * WalkSpeed * Time.deltaTime;
            transform.position = to.magnitude <= step ? _moveTarget.Value : transform.position + to.normalized * step;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetStatus(string status) { _status = status ?? ""; }

        /// <summary>Draws the best blade at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwapToMeleeNow() { TryDrawMelee(); }

        private static bool IsGear(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.Shoulder: return true;
                default: return IsWeaponType(item);
            }
        }

        /// <summary>Takes from the settlement's chests each weapon, shield or armour piece that
        /// beats the best the resident carries of that item type, then resyncs equipment.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryRestockGear()
        {
            if (_inv == null) return;
            foreach (Container chest in Jobs.SettlementStorage.Managed(this))
            {
                foreach (ItemDrop.ItemData offer in chest.GetInventory().GetAllItems().Where(IsGear).ToList())
                {
                    float have = _inv.GetAllItems().Where(i => i.m_shared.m_itemType == offer.m_shared.m_itemType)
                        .Select(GearUpgradeValue).DefaultIfEmpty(0f).Max();
                    if (GearUpgradeValue(offer) > have) WithdrawFromStorage(chest, offer.m_shared.m_name, 1, false, "", 0);
                }
            }
            SyncEquipment();
        }

        /// <summary>Moves up to amount items named itemName (of at least minQuality) from the chest
        /// into the resident's inventory, only one when onlyOne; shows status when given. Returns
        /// how many were moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int WithdrawFromStorage(Container storage, string itemName, int amount, bool onlyOne, string status, int minQuality)
        {
            Inventory from = storage != null ? storage.GetInventory() : null;
            if (from == null || _inv == null || amount <= 0) return 0;
            if (onlyOne) amount = 1;
            int moved = 0;
            foreach (ItemDrop.ItemData item in from.GetAllItems().Where(i => i.m_shared.m_name == itemName && i.m_quality >= minQuality).ToList())
            {
                int take = Math.Min(item.m_stack, amount - moved);
                if (take <= 0) break;
                if (take == item.m_stack)
                {
                    if (!_inv.CanAddItem(item)) break;
                    _inv.MoveItemToThis(from, item);
                }
                else
                {
                    ItemDrop.ItemData part = item.Clone();
                    part.m_stack = take;
                    if (!_inv.AddItem(part)) break;
                    from.RemoveItem(item, take);
                }
                moved += take;
            }
            if (moved > 0 && !string.IsNullOrEmpty(status)) SetStatus(status);
            return moved;
        }
    }
}
