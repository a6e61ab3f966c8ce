/*
 * Exercises SettlerController.FindAxe, which picks the chopping tool from a settler's inventory.
 * FindAxeWith loads the given items into a fresh settler and returns that settler's choice. Item
 * builds a tool from its skill, item type, chop damage, tool tier and durability. The cases show a
 * real axe beating a bow with more chop, a bow alone giving null, a broken axe giving way to a
 * club, and a usable stock axe being kept over one of higher tier.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class LumberjackAxeSelectionTuningTests
    {
        /// <summary>
        /// Durability defaults to 50 and only matters when useDurability is set; in the second
        /// test, zero durability with the flag set makes the axe count as broken.
        /// </summary>
        static ItemDrop.ItemData Item(string name, Skills.SkillType skill, ItemDrop.ItemData.ItemType type, float chop, int tier, float durability = 50f, bool useDurability = false)
        {
            var item = new ItemDrop.ItemData { m_durability = durability };
            item.m_shared.m_name = name;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_itemType = type;
            item.m_shared.m_damages.m_chop = chop;
            item.m_shared.m_toolTier = tier;
            item.m_shared.m_useDurability = useDurability;
            return item;
        }

        static ItemDrop.ItemData FindAxeWith(params ItemDrop.ItemData[] items)
        {
            var go = new GameObject("settler");
            try
            {
                var settler = go.AddComponent<SettlerController>();
                foreach (var item in items) settler._inv.AddItem(item);
                return settler.FindAxe();
            }
            finally { Object.Destroy(go); }
        }

        static ItemDrop.ItemData Bow() => Item("bow", Skills.SkillType.Bows, ItemDrop.ItemData.ItemType.Bow, 20f, 3);

        [Fact]
        public void FindAxePrefersRealAxeOverChopBow()
        {
            var axe = Item("axe", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.OneHandedWeapon, 10f, 1, 50f, true);
            Assert.Same(axe, FindAxeWith(Bow(), axe));
        }

        [Fact]
        public void NoAxeFallsBackToNonRangedChopItemOrNull()
        {
            Assert.Null(FindAxeWith(Bow()));
            var broken = Item("axe", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.OneHandedWeapon, 30f, 2, 0f, true);
            var club = Item("club", Skills.SkillType.Clubs, ItemDrop.ItemData.ItemType.OneHandedWeapon, 5f, 4);
            Assert.Same(club, FindAxeWith(broken, club));
        }

        [Fact]
        public void UsableStockAxeIsKept()
        {
            var stock = Item("axe", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.OneHandedWeapon, 30f, 1);
            // This one has tier 3 and is two-handed, but it has less chop than the stock axe.
            var better = Item("axe2", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.TwoHandedWeapon, 10f, 3);
            Assert.Same(stock, FindAxeWith(stock, better));
        }
    }
}
