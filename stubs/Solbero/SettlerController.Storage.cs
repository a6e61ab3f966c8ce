// Stand-in for the settler controller's storage chores: counting, litter, and hauling carried
// items to the settlement's chests.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController : MonoBehaviour
    {
        private static readonly HashSet<string> LitterNames = new HashSet<string>
        {
            "$item_wood", "$item_stone", "$item_resin", "$item_feathers", "$item_leatherscraps", "$item_coal", "$item_flint"
        };

        /// <summary>How many chest reads (CountIn) have run.</summary>
        public int ChestReads;

        /// <summary>How many of item the chest holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CountIn(Container chest, string item)
        {
            ChestReads++;
            return chest != null ? chest.GetInventory().CountItems(item) : 0;
        }

        /// <summary>Floor items a caretaker sweeps up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSettlementLitter(ItemDrop.ItemData item)
        {
            return item != null && LitterNames.Contains(item.m_shared.m_name);
        }

        /// <summary>Carried items that go to storage: unequipped, not gear.</summary>
        public bool IsDepositable(ItemDrop.ItemData item)
        {
            return item != null && !item.m_equipped && !item.IsEquipable();
        }

        /// <summary>Chests tagged as intake for some role (ZDO int inn_intake_roles).</summary>
        public IEnumerable<Container> ResolveRoleStorageCandidates()
        {
            return NearbyChests().Where(c =>
            {
                ZNetView view = c.GetComponent<ZNetView>();
                return view != null && view.IsValid() && view.GetZDO().GetInt("inn_intake_roles", 0) != 0;
            }).ToList();
        }

        /// <summary>Takes the carried depositable items to the nearest managed chest: puts them
        /// in when within reach, else walks there. False when there is nothing to carry or no chest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HaulToStorage(string status)
        {
            List<ItemDrop.ItemData> carried = Inv.GetAllItems().Where(IsDepositable).ToList();
            if (carried.Count == 0) return false;
            Container chest = NearbyChests().Where(c => Jobs.SettlementStorage.IsManaged(this, c))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
            if (chest == null) return false;
            SetStatus(status ?? "$inn_doing_carrying_in");
            if (!CanInteractWith(chest.gameObject, 2.8f)) return GoToChecked(chest.transform.position, 1.5f, true);
            Hold();
            foreach (ItemDrop.ItemData item in carried)
                if (chest.GetInventory().AddItem(item.Clone())) Inv.RemoveItem(item, item.m_stack);
            return true;
        }
    }
}
