/*
 * Tests for the switch that limits settlers in Ranged weapon mode to their bow. A Guard in Ranged
 * mode carrying a bow with no arrows and a sword is the fixture. The tests check four things:
 * weapon choice and drawing, the equipment sync that runs after a manual equip, how gear upgrades
 * are valued, and ammo restocking. A switch read by reflection is turned off in some tests to
 * compare against behaviour without the tuning. Every test that changes the switch sets it back to
 * true in its finally block, because the static field is shared across the "Host" collection.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class StrictRangedWeaponModeTuningTests
    {
        /// <summary>
        /// Reads the private static "_enabled" entry of the tuning class through reflection, so
        /// tests can flip it without a public setter.
        /// </summary>
        private static ConfigEntry<bool> Switch =>
            (ConfigEntry<bool>)typeof(Plugin).Assembly.GetType("GalmeRex.StrictRangedWeaponModeTuning")
                .GetField("_enabled", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Sets the max stack size equal to the stack count, so every item built here is a full
        /// stack, and damage goes only into pierce.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, float damage = 0f, int stack = 1)
        {
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_maxStackSize = stack;
            item.m_shared.m_damages.m_pierce = damage;
            return item;
        }

        /// <summary>A Guard set to Ranged carrying bow W (no arrows) and sword S.</summary>
        private static SettlerController Guard(out ItemDrop.ItemData bow, out ItemDrop.ItemData sword)
        {
            // Bow pierce is 30 and sword pierce is 20, and there are no arrows in the inventory.
            var go = new GameObject("guard");
            SettlerController c = go.AddComponent<SettlerController>();
            c._body = go.AddComponent<Humanoid>();
            c.CurrentRole = SettlerRole.Guard;
            c.CurrentWeaponMode = WeaponMode.Ranged;
            bow = Item("$item_bow", ItemDrop.ItemData.ItemType.Bow, 30f);
            sword = Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 20f);
            c._inv.AddItem(bow);
            c._inv.AddItem(sword);
            return c;
        }

        [Fact]
        public void RangedGuardFindsDrawsAndWieldsOnlyItsBow()
        {
            SettlerController c = Guard(out var bow, out var sword);
            try
            {
                Assert.Same(bow, c.FindWeapon()); // stock: the sword, as the bow has no arrows
                // The strict mode also refuses to draw a melee weapon.
                Assert.False(c.TryDrawMelee());
                Assert.False(c._body.IsItemEquiped(sword));
                // Equips the sword by hand so SyncEquipment can be checked: it swaps back to the
                // bow and leaves the sword unequipped.
                c._body.EquipItem(sword, false);
                c.SyncEquipment();
                Assert.Same(bow, c._body.GetCurrentWeapon());
                Assert.False(sword.m_equipped);
                // A melee weapon with 50 damage adds no upgrade value for a Ranged guard, while
                // armor still counts at its full value of 8.
                Assert.Equal(0f, c.GearUpgradeValue(Item("$item_axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 50f)));
                var helmet = Item("$item_helmet", ItemDrop.ItemData.ItemType.Helmet);
                helmet.m_shared.m_armor = 8f;
                Assert.Equal(8f, c.GearUpgradeValue(helmet));
            }
            finally { UnityEngine.Object.Destroy(c.gameObject); }
        }

        [Fact]
        public void MixedModeUnarmedRoleOrSwitchOffKeepStockChoice()
        {
            SettlerController c = Guard(out _, out var sword);
            try
            {
                // Mixed mode falls back to the sword.
                c.CurrentWeaponMode = WeaponMode.Mixed;
                Assert.Same(sword, c.FindWeapon());
                Assert.True(c.TryDrawMelee());
                c.CurrentWeaponMode = WeaponMode.Ranged;
                // Ranged mode under the Farmer role also keeps the sword, so the tuning does not
                // act on every role.
                c.CurrentRole = SettlerRole.Farmer;
                Assert.Same(sword, c.FindWeapon());
                c.CurrentRole = SettlerRole.Hunter;
                // With the switch off, a Hunter picks the sword and the sword's 20 pierce counts
                // in full as upgrade value.
                Switch.Value = false;
                Assert.Same(sword, c.FindWeapon());
                Assert.Equal(20f, c.GearUpgradeValue(sword));
            }
            finally { Switch.Value = true; UnityEngine.Object.Destroy(c.gameObject); }
        }

        [Fact]
        public void WithoutUsableBowNothingIsWieldedAndMidAttackNothingChanges()
        {
            SettlerController c = Guard(out var bow, out var sword);
            try
            {
                // While an attack is in progress, SyncEquipment leaves a just-equipped sword in
                // place.
                c._body.m_inAttack = true;
                c._body.EquipItem(sword, false);
                c.SyncEquipment();
                Assert.Same(sword, c._body.GetCurrentWeapon());
                c._body.m_inAttack = false;
                // A bow with durability 0 becomes unusable, so FindWeapon returns null instead of
                // falling back to the sword.
                bow.m_shared.m_useDurability = true;
                bow.m_durability = 0f;
                Assert.Null(c.FindWeapon());
                c._body.EquipItem(bow, false);
                // Even an explicitly equipped broken bow is removed, so the guard ends up with no
                // weapon at all.
                c.SyncEquipment();
                Assert.Null(c._body.GetCurrentWeapon());
            }
            finally { UnityEngine.Object.Destroy(c.gameObject); }
        }

        [Fact]
        public void AmmoRestockInvalidatesCensusOrRetriesSoonAndSheathesEmptyBow()
        {
            SettlerController c = Guard(out var bow, out _);
            var chest = new GameObject("quiver chest");
            chest.AddComponent<ZNetView>();
            Container box = chest.AddComponent<Container>();
            try
            {
                // All Time.time comparisons below assume no frame passes during the test, so
                // Time.time stays constant.
                c._body.EquipItem(bow, false);
                int revision = SettlementStock.Revision;
                Assert.False(c.TryRestockAmmo()); // nothing in storage: stock waits 30 s
                // The retry comes back 5 s later, and the empty bow is sheathed. The settlement
                // stock revision is unchanged because nothing was taken.
                Assert.Equal(Time.time + 5f, c._nextAmmoRestock);
                Assert.Null(c._body.GetCurrentWeapon());
                Assert.Equal(revision, SettlementStock.Revision);

                // A retry time that is still in the future is left untouched by a call made before
                // it falls due.
                c._nextAmmoRestock = Time.time + 3f;
                c.TryRestockAmmo();
                Assert.Equal(Time.time + 3f, c._nextAmmoRestock);

                Switch.Value = false; // not strict: the empty bow stays drawn
                c._body.EquipItem(bow, false);
                c._nextAmmoRestock = 0f;
                c.TryRestockAmmo();
                Assert.Same(bow, c._body.GetCurrentWeapon());

                // The 40 arrows are one full stack in the chest. Taking them bumps the stock
                // revision by exactly one.
                box.GetInventory().AddItem(Item("$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, stack: 40));
                c._nextAmmoRestock = 0f;
                Assert.True(c.TryRestockAmmo());
                Assert.Equal(revision + 1, SettlementStock.Revision);
            }
            finally { Switch.Value = true; UnityEngine.Object.Destroy(c.gameObject); UnityEngine.Object.Destroy(chest); }
        }
    }
}
