/*
 * Tests the favourite-food rules in SettlerMeals. The favourite is stored by id in the settler's
 * ZDO and ranked first when choosing food from a chest or the pack. Eating it raises happiness
 * once per meal slot and day and adds a morale reason. The helpers here are internal and shared
 * with other test classes: Food makes a consumable, CookedMeatPrefab registers the favourite's
 * prefab, and Meals wires a SettlerMeals to a new SettlerController that has a network view.
 */
using System.Linq;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FavouriteFoodTuningTests
    {
        internal static ItemDrop.ItemData Food(string name, float food)
        {
            // Starts from InteractionGestureTuningTests.Item with a stack of 5, then makes it a
            // consumable with the given food value.
            ItemDrop.ItemData item = InteractionGestureTuningTests.Item(name, 5);
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            item.m_shared.m_food = food;
            return item;
        }

        /// <summary>Registers the CookedMeat prefab in ObjectDB (favourite id 10).</summary>
        internal static GameObject CookedMeatPrefab()
        {
            GameObject prefab = new GameObject("CookedMeat", typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData = Food("$item_cookedmeat", 30f);
            ObjectDB.instance.m_items.Add(prefab);
            return prefab;
        }

        internal static SettlerMeals Meals(GameObject go)
        {
            SettlerController settler = go.AddComponent<SettlerController>();
            // Reuses a ZNetView already on the object or adds one, so the settler has a ZDO for
            // the favourite and happiness keys.
            settler._nview = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
            return new SettlerMeals { _settler = settler };
        }

        [Fact]
        public void FavouriteRanksFirstInFoodScoring()
        {
            GameObject prefab = CookedMeatPrefab(), go = new GameObject("settler"), chest = new GameObject("chest", typeof(Container));
            try
            {
                SettlerMeals meals = Meals(go);
                meals._settler._nview.GetZDO().Set("isl_favourite_food_id", 10);
                Inventory stock = chest.GetComponent<Container>().GetInventory();
                stock.AddItem(Food("$item_bread", 50f));
                ItemDrop.ItemData meat = Food("$item_cookedmeat", 30f);
                stock.AddItem(meat);
                // Bread carries more food than the meat (50 against 30), so only the favourite
                // rank can put the meat first.
                Assert.Same(meat, meals.FindFoodSource(false, chest.GetComponent<Container>(), out Container from, out float value));
                // The meat's score is its value of 70 lowered by 20000, so lower scores rank first
                // and the favourite beats any ordinary food.
                Assert.Equal(70f - 20000f, value);
                Assert.Equal(70f, SettlerMeals.FoodValue(meat)); // outside a scoring pass: stock value
            }
            finally { ObjectDB.instance.m_items.Remove(prefab); Object.Destroy(prefab); Object.Destroy(go); Object.Destroy(chest); }
        }

        [Fact]
        public void CarriedFavouriteIsEatenWithOneBonusPerMealSlot()
        {
            GameObject prefab = CookedMeatPrefab(), go = new GameObject("settler");
            try
            {
                SettlerMeals meals = Meals(go);
                ZDO zdo = meals._settler._nview.GetZDO();
                zdo.Set("isl_favourite_food", "$item_cookedmeat"); // legacy name, migrated to id 10
                meals._settler._inv.AddItem(Food("$item_bread", 50f));
                ItemDrop.ItemData meat = Food("$item_cookedmeat", 30f);
                meals._settler._inv.AddItem(meat);
                // Looking up carried food reads the legacy name and writes id 10 back, as the next
                // assertion checks.
                Assert.Same(meat, meals.FindCarriedFood());
                Assert.Equal(10, zdo.GetInt("isl_favourite_food_id"));

                // Eating the favourite raises happiness from the default 70 to 72 and records day
                // 5 as the day of the bonus.
                Assert.True(meals.TryStartEating(1, 5, meat, true));
                Assert.Equal(72f, zdo.GetFloat("inn_happiness", 70f));
                Assert.Equal(5, zdo.GetInt("isl_favourite_food_dinner_day"));
                Assert.Contains("Ate favourite food", zdo.GetString("inn_morale_reasons"));
                // A second call with the same slot and day must leave happiness at 72.
                meals.TryStartEating(1, 5, meat, true); // same dinner slot, same day
                Assert.Equal(72f, zdo.GetFloat("inn_happiness", 70f));

                // Settle adds Hungry to the reasons, and the favourite-food reason must still be
                // there afterwards; both are sorted ordinally so the comparison ignores their
                // stored order.
                new SettlerNeeds { _settler = meals._settler }.Settle(false, 5, true, true);
                // The reasons are kept as a set (CompactResidentStateTuning stores them as a mask).
                Assert.Equal(new[] { "Ate favourite food", "Hungry" }, zdo.GetString("inn_morale_reasons").Split('|').OrderBy(r => r, System.StringComparer.Ordinal).ToArray());
            }
            finally { ObjectDB.instance.m_items.Remove(prefab); Object.Destroy(prefab); Object.Destroy(go); }
        }
    }
}
