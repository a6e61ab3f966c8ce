/*
 * Checks what a guard does with gear it replaces, and how SyncEquipment chooses armour and a
 * shield. Each chest carries an inn_sort_items rule in its ZDO. When TryRestockGear takes a better
 * sword, the old one is expected to land in chest a (which supplied the iron and names bronze in
 * its rule). When another chest's rule names it, it is carried there, but only while combat is not
 * driving movement. It is kept when the swap is a sidegrade or no rule matches. Guard builds a
 * Humanoid guard with a 10-slash bronze sword equipped.
 */
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class CombatGearCleanupTuningTests
    {
        /// <summary>
        /// Damage is given as slash only, so sword strength is compared on that one value.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, float damage = 0f)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_damages.m_slash = damage;
            return item;
        }

        private static SettlerController Guard(out ItemDrop.ItemData bronze)
        {
            var go = new GameObject("guard");
            go.AddComponent<ZNetView>();
            SettlerController c = go.AddComponent<SettlerController>();
            // The ZNetView and Humanoid are handed to the controller's fields directly.
            c._nview = go.GetComponent<ZNetView>();
            c._body = go.AddComponent<Humanoid>();
            c.CurrentRole = SettlerRole.Guard;
            bronze = Item("$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 10f);
            c._inv.AddItem(bronze);
            c._body.EquipItem(bronze, false);
            return c;
        }

        private static Container Chest(float x, string rule, params ItemDrop.ItemData[] items)
        {
            var go = new GameObject("chest" + x);
            go.transform.position = new Vector3(x, 0f, 0f);
            // Sets the rule in the chest's ZDO before the Container is added, so the chest has its
            // rule from the start.
            go.AddComponent<ZNetView>().GetZDO().Set("inn_sort_items", rule);
            Container chest = go.AddComponent<Container>();
            foreach (var item in items) chest.GetInventory().AddItem(item);
            return chest;
        }

        [Fact]
        public void ReplacedSwordGoesBackToTheChestTheUpgradeCameFrom()
        {
            SettlerController c = Guard(out var bronze);
            var iron = Item("$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 20f);
            // The chest holds a 20-slash iron sword, an upgrade over the 10-slash bronze.
            Container a = Chest(1f, "$item_sword_bronze", iron);
            try
            {
                c.TryRestockGear();
                Assert.True(c._inv.ContainsItem(iron));
                Assert.False(c._inv.ContainsItem(bronze)); // stock keeps both swords
                Assert.True(a.GetInventory().ContainsItem(bronze));
                // The bronze sword is moved into chest a and no longer worn.
                Assert.False(bronze.m_equipped);
            }
            finally { Object.Destroy(c.gameObject); Object.Destroy(a.gameObject); }
        }

        [Fact]
        public void ReplacedSwordForAnotherChestIsCarriedThereOutsideCombat()
        {
            SettlerController c = Guard(out var bronze);
            Container a = Chest(1f, "", Item("$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 20f));
            // Chest a has an empty rule; b, 15 m along x, is the chest that names bronze.
            Container b = Chest(15f, "$item_sword_bronze");
            try
            {
                c.TryRestockGear();
                // The swap alone leaves bronze with the guard, because its chest lies elsewhere.
                Assert.True(c._inv.ContainsItem(bronze));
                c.CombatOwnsMovement = true;
                Host.RunFrames(2);
                // While combat owns movement the carry does not start, and the status stays empty.
                Assert.Equal("", c._status);
                c.CombatOwnsMovement = false;
                Host.RunFrames(2);
                Assert.Equal("$inn_doing_putting_away", c._status);
                Assert.True(c._inv.ContainsItem(bronze));
                Host.RunFrames(40);
                // The sword now sits in b, the guard holds none, and nothing is left as its move
                // target.
                Assert.True(b.GetInventory().ContainsItem(bronze));
                Assert.False(c._inv.ContainsItem(bronze));
                Assert.Null(c._moveTarget);
            }
            finally { Object.Destroy(c.gameObject); Object.Destroy(a.gameObject); Object.Destroy(b.gameObject); }
        }

        [Fact]
        public void NothingReturnsOutsideRestockForSidegradesOrWithoutAChestRule()
        {
            SettlerController c = Guard(out var bronze);
            Container a = Chest(1f, "$item_sword_bronze", Item("$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 20f),
                Item("$item_sword_fine", ItemDrop.ItemData.ItemType.OneHandedWeapon, 10.0005f));
            try
            {
                // Withdrawing the iron directly, outside restock, leaves the bronze in the guard's
                // inventory.
                Assert.Equal(1, c.WithdrawFromStorage(a, "$item_sword_iron", 1, false, "", 0));
                Assert.True(c._inv.ContainsItem(bronze));
                c._inv.RemoveItem(c._inv.GetAllItems().Find(i => i.m_shared.m_name == "$item_sword_iron"));
                // 10.0005 against 10 slash counts as a sidegrade, so the bronze stays and the
                // guard holds two items.
                c.TryRestockGear(); // takes the 10.0005 sword: a sidegrade
                Assert.Equal(2, c._inv.NrOfItems());
                Assert.True(c._inv.ContainsItem(bronze));

                // With the rule cleared, no chest matches, so the replaced sword stays and a log
                // line records the miss.
                a.GetComponent<ZNetView>().GetZDO().Set("inn_sort_items", "");
                a.GetInventory().AddItem(Item("$item_sword_black", ItemDrop.ItemData.ItemType.OneHandedWeapon, 40f));
                c.TryRestockGear();
                Assert.Equal(3, c._inv.NrOfItems());
                // The fine sword was the one wielded, so it is the one named as replaced.
                Assert.True(HostFixture.Logged("auto-upgraded to $item_sword_black but no Solbero/BO chest matched replaced $item_sword_fine"));
            }
            finally { Object.Destroy(c.gameObject); Object.Destroy(a.gameObject); }
        }

        [Fact]
        public void SyncWearsBestHelmetAndShieldButNoShieldBesideAJobTool()
        {
            SettlerController c = Guard(out var bronze);
            var h1 = Item("$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet);
            var h2 = Item("$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet);
            var s1 = Item("$item_shield_wood", ItemDrop.ItemData.ItemType.Shield);
            var s2 = Item("$item_shield_bronze", ItemDrop.ItemData.ItemType.Shield);
            // Helmets are ranked by armour (5 against 8) and shields by block power (10 against
            // 20).
            h1.m_shared.m_armor = 5f; h2.m_shared.m_armor = 8f;
            s1.m_shared.m_blockPower = 10f; s2.m_shared.m_blockPower = 20f;
            foreach (var i in new[] { h1, h2, s1, s2 }) c._inv.AddItem(i);
            try
            {
                c._body.EquipItem(h1, false);
                c._body.EquipItem(s1, false);
                c.SyncEquipment();
                Assert.True(c._body.IsItemEquiped(h2));
                Assert.False(h1.m_equipped);
                Assert.True(c._body.IsItemEquiped(s2));
                Assert.False(s1.m_equipped);

                // Swaps the sword for an axe with 5 slash and 30 chop, and makes the guard a
                // lumberjack.
                c._inv.RemoveItem(bronze);
                var axe = Item("$item_axe_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 5f);
                axe.m_shared.m_damages.m_chop = 30f;
                c._inv.AddItem(axe);
                c.CurrentRole = SettlerRole.Lumberjack;
                c.SyncEquipment();
                Assert.Same(axe, c._body.GetCurrentWeapon());
                Assert.False(s2.m_equipped);
                // Holding the job tool, the settler wears neither shield.
                Assert.False(c._body.IsItemEquiped(s1));
            }
            finally { Object.Destroy(c.gameObject); }
        }
    }
}
