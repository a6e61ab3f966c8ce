// Stand-in for Solbero's settler controller: the weapon members (inventory, body, weapon mode,
// role, weapon choice, drawing, equipment sync and ammo restock) that StrictRangedWeaponModeTuning
// and CombatGearCleanupTuning bind.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The resident's body, which wears and wields.</summary>
        public Humanoid _body;
        /// <summary>Time.time before which no new ammo restock is tried.</summary>
        public float _nextAmmoRestock;

        /// <summary>How far apart ammo restocks are tried.</summary>
        public const float AmmoRestockInterval = 30f;
        /// <summary>How many arrows a restock tops up to.</summary>
        public const int AmmoTarget = 50;

        public WeaponMode CurrentWeaponMode { get; set; } = WeaponMode.Mixed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsWeaponType(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow ||
                   t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsBow(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsTwoHandedWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>The sum of a weapon's combat damage types (chop and pickaxe are tool damage).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float TotalDamage(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 0f;
            HitData.DamageTypes d = item.m_shared.m_damages;
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>A weapon that is not broken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsUsableWeapon(ItemDrop.ItemData item)
        {
            return IsWeaponType(item) && (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }

        /// <summary>Arrows carried for the bow.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int AmmoCount(ItemDrop.ItemData bow)
        {
            if (bow == null || _inv == null) return 0;
            return _inv.GetAllItems().Where(i => i != null && i.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo).Sum(i => i.m_stack);
        }

        private ItemDrop.ItemData BestUsable(IEnumerable<ItemDrop.ItemData> items)
        {
            return items.Where(IsUsableWeapon).OrderByDescending(TotalDamage).ThenByDescending(i => i.m_quality).FirstOrDefault();
        }

        /// <summary>The weapon to fight with: a bow with arrows first unless the mode is Melee
        /// (bow, then blade), else the best blade.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop.ItemData FindWeapon()
        {
            if (_inv == null) return null;
            List<ItemDrop.ItemData> items = _inv.GetAllItems();
            ItemDrop.ItemData bow = CurrentWeaponMode != WeaponMode.Melee ? BestUsable(items.Where(i => IsBow(i) && AmmoCount(i) > 0)) : null;
            return bow ?? BestUsable(items.Where(i => !IsBow(i)));
        }

        /// <summary>How much an item would improve the resident's gear: damage for a weapon,
        /// block power for a shield, armour otherwise.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GearUpgradeValue(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 0f;
            if (IsWeaponType(item)) return TotalDamage(item);
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return item.GetBaseBlockPower();
            return item.GetArmor();
        }

        /// <summary>Draws the best blade; false when there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDrawMelee()
        {
            ItemDrop.ItemData blade = _inv != null ? BestUsable(_inv.GetAllItems().Where(i => !IsBow(i))) : null;
            if (blade == null || _body == null) return false;
            if (!_body.IsItemEquiped(blade)) _body.EquipItem(blade, false);
            return true;
        }

        /// <summary>Wields the weapon FindWeapon picks; never mid-attack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncEquipment()
        {
            if (_body == null || _body.InAttack()) return;
            ItemDrop.ItemData weapon = FindWeapon();
            if (weapon != null && _body != null && !_body.IsItemEquiped(weapon)) _body.EquipItem(weapon, false);
        }

        /// <summary>When due, takes arrows from the settlement's chests up to AmmoTarget; true
        /// when arrows were taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryRestockAmmo()
        {
            if (_inv == null || Time.time < _nextAmmoRestock) return false;
            _nextAmmoRestock = Time.time + AmmoRestockInterval;
            ItemDrop.ItemData bow = BestUsable(_inv.GetAllItems().Where(IsBow));
            if (bow == null) return false;
            int before = AmmoCount(bow);
            foreach (Container chest in Jobs.SettlementStorage.Managed(this))
            {
                foreach (ItemDrop.ItemData ammo in chest.GetInventory().GetAllItems()
                    .Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo).ToList())
                {
                    int want = AmmoTarget - AmmoCount(bow);
                    if (want <= 0) break;
                    WithdrawFromStorage(chest, ammo.m_shared.m_name, want, false, "", 0);
                }
            }
            return AmmoCount(bow) > before;
        }
    }
}
