/*
 * Tests `CookJob` by stepping its `Tick` by hand. `Make` creates components on game objects listed
 * in `_made`, which `finally` blocks destroy. `Drop` builds food prefabs below the scene, and
 * `Cook` builds a settler with a `Humanoid` body and a `ZSyncAnimation`. The first test registers
 * a cauldron recipe and a production target, then follows a cook through scan, fetching
 * ingredients from a chest, walking to the station, animating and crafting. The second shows raw
 * meat stocked at or below its target is not picked for cooking. Recipes and targets are shared
 * statics, so each test removes what it added.
 */
using System.Collections.Generic;
using System.Linq;
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class CookPreparedRecipeTuningTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so this list only holds the
        /// current test's objects.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        private T Make<T>(string name, Vector3 at) where T : Component
        {
            GameObject go = new GameObject(name);
            _made.Add(go);
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        private ItemDrop Drop(string sharedName, float food = 0f)
        {
            // Placed 50 m below the origin, away from the stations and chests the tests search
            // near.
            ItemDrop drop = Make<ItemDrop>(sharedName, new Vector3(0, -50, 0));
            drop.m_itemData = FavouriteFoodTuningTests.Food(sharedName, food);
            return drop;
        }

        private SettlerController Cook(Vector3 at)
        {
            // `ZSyncAnimation` is added with the object so its recorded `Triggers` can be checked
            // after the job animates the cook.
            GameObject go = new GameObject("cook", typeof(ZSyncAnimation));
            _made.Add(go);
            go.transform.position = at;
            Humanoid body = go.AddComponent<Humanoid>();
            SettlerController settler = StorageApproachTuningTests.Settler(go);
            settler._body = body;
            return settler;
        }

        [Fact]
        public void IdleCookFetchesIngredientsAndCraftsTargetedRecipeAtStation()
        {
            Recipe recipe = new Recipe();
            try
            {
                CraftingStation station = Make<CraftingStation>("cauldron", new Vector3(3, 0, 0));
                station.m_name = "$piece_cauldron";
                recipe.m_item = Drop("$item_carrotsoup", 20f);
                recipe.m_craftingStation = station;
                // One soup needs 2 carrots, so the cook must fetch exactly 2.
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = Drop("$item_carrot"), m_amount = 2 } };
                ObjectDB.instance.m_recipes.Add(recipe);
                // A target of 5 soups with none in stock makes the soup worth making.
                SettlementProduction.Targets["$item_carrotsoup"] = 5;
                Container chest = Make<Container>("chest", new Vector3(-1, 0, 0));
                // The chest ends with 3 carrots after 2 are taken, so the added item must hold 5.
                chest.GetInventory().AddItem(FavouriteFoodTuningTests.Food("$item_carrot", 0f));
                SettlerController settler = Cook(Vector3.zero);
                CookJob job = new CookJob();

                job.Tick(settler); // idle: the scan picks the soup
                job.Tick(settler); // fetches 2 carrots, then heads for the cauldron
                Assert.Equal(2, settler._inv.CountItems("$item_carrot"));
                Assert.Equal(3, chest.GetInventory().CountItems("$item_carrot"));
                Assert.Equal(new Vector3(3, 0, 0), settler.Ai._requestedTarget);
                Assert.Equal(2.24f, settler.Ai._stopDistance);
                Assert.Equal("$inn_doing_cook_load", settler._status);

                // Now 2 m from the cauldron at x = 3, inside the 2.24 m stop distance, so the next
                // tick treats the cook as arrived.
                settler.transform.position = new Vector3(1, 0, 0);
                job.Tick(settler); // at the station: hold, animate, effect
                // The requested target becomes the cook's own position, so it holds still while
                // crafting.
                Assert.Equal(new Vector3(1, 0, 0), settler.Ai._requestedTarget);
                Assert.Contains("interact", settler.GetComponent<ZSyncAnimation>().Triggers);
                Assert.Single(station.m_craftItemEffects.Played);

                // Time moves forward before the next tick, which then uses up the carrots and
                // finishes the soup.
                Host.RunFrames(31);
                job.Tick(settler);
                Assert.Equal(0, settler._inv.CountItems("$item_carrot"));
                ItemDrop.ItemData soup = settler._inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_carrotsoup");
                // The crafted soup is tagged with `inn_farm_cargo` = "1".
                Assert.Equal("1", soup.m_customData["inn_farm_cargo"]);
            }
            finally
            {
                // Removed even on failure, because `ObjectDB`'s recipe list and the production
                // targets outlive the test.
                ObjectDB.instance.m_recipes.Remove(recipe);
                SettlementProduction.Targets.Remove("$item_carrotsoup");
                foreach (GameObject go in _made) Object.Destroy(go);
            }
        }

        [Fact]
        public void RawFoodAtOrBelowItsTargetIsHeldBack()
        {
            try
            {
                // The chest holds 8 raw meat against a target of 10; at or below the target, the
                // meat is held back.
                ItemDrop raw = Drop("$item_rawmeat");
                CookingStation cooker = Make<CookingStation>("cooker", new Vector3(60, 0, 0));
                cooker.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = Drop("$item_cookedmeat", 30f) });
                Container chest = Make<Container>("chest", new Vector3(61, 0, 0));
                ItemDrop.ItemData meat = FavouriteFoodTuningTests.Food("$item_rawmeat", 0f);
                meat.m_stack = 8;
                chest.GetInventory().AddItem(meat);
                SettlementProduction.Targets["$item_rawmeat"] = 10;
                SettlerController settler = Cook(new Vector3(60, 0, 1));
                // Home is the cooker's spot, next to the chest, so both are in reach of the job's
                // search.
                settler.HomePosition = new Vector3(60, 0, 0);
                CookJob job = new CookJob();

                // Returns no conversion and sets `blocked`, meaning a candidate was seen but
                // refused.
                Assert.Null(job.PickSomethingToCook(settler, chest, out CookingStation station, out bool blocked));
                Assert.True(blocked);
                // A full tick then picks no errand and shows the idle status.
                job.Tick(settler);
                Assert.Equal(CookJob.Errand.Nothing, job._errand);
                Assert.Equal("$inn_doing_cook_idle", settler._status);
            }
            finally
            {
                SettlementProduction.Targets.Remove("$item_rawmeat");
                foreach (GameObject go in _made) Object.Destroy(go);
            }
        }
    }
}
