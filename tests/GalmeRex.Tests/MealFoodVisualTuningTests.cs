/*
 * Checks how a settler's fetched meal is shown in its right hand. Scene builds a settler with a
 * network view, an animation, a VisEquipment and a RightHand transform, plus a chest holding one
 * copy of the cooked-meat food. When the prefab has an attach child and something is drawn at the
 * hand, Withdraw writes the food's own prefab hash into the right-item slot. Otherwise Withdraw
 * builds a SolberoMealVisual mesh copy under the hand and sets the fallback flag in the ZDO. A
 * remote client builds or swaps that copy from the ZDO keys after a frame.
 */
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class MealFoodVisualTuningTests
    {
        /// <summary>
        /// Disposable, so each test's using block removes the food prefab from ObjectDB and
        /// destroys every object the scene made.
        /// </summary>
        private sealed class Scene : System.IDisposable
        {
            internal readonly GameObject Go = new GameObject("settler"), Chest = new GameObject("chest", typeof(Container));
            internal readonly GameObject Prefab = FavouriteFoodTuningTests.CookedMeatPrefab();
            internal readonly SettlerMeals Meals;
            internal readonly VisEquipment Vis;
            internal readonly Transform Hand = new GameObject("RightHand").transform;
            internal readonly ItemDrop.ItemData Food;

            internal Scene()
            {
                // The mesh and renderer give the fallback something to copy into the hand.
                Prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                Prefab.AddComponent<MeshRenderer>();
                Food = Prefab.GetComponent<ItemDrop>().m_itemData;
                Food.m_dropPrefab = Prefab;
                // The chest holds a clone, which leaves the prefab's own item data unchanged by
                // Withdraw.
                Chest.GetComponent<Container>().GetInventory().AddItem(Food.Clone());
                Go.AddComponent<ZNetView>();
                Go.AddComponent<ZSyncAnimation>();
                Vis = Go.AddComponent<VisEquipment>();
                Hand.SetParent(Go.transform);
                Vis.m_rightHand = Hand;
                Humanoid body = Go.AddComponent<Humanoid>();
                Meals = FavouriteFoodTuningTests.Meals(Go);
                Meals._settler._body = body;
                Meals._mealSource = Chest.GetComponent<Container>();
                Meals._mealFoodName = "$item_cookedmeat";
            }

            internal ZDO Zdo => Go.GetComponent<ZNetView>().GetZDO();
            /// <summary>
            /// The mesh copy is found by this name under the hand; null means that no copy is
            /// shown.
            /// </summary>
            internal Transform Visual => Hand.Find("SolberoMealVisual_CookedMeat");

            public void Dispose()
            {
                ObjectDB.instance.m_items.Remove(Prefab);
                Object.Destroy(Prefab); Object.Destroy(Go); Object.Destroy(Chest);
            }
        }

        [Fact]
        public void FetchedFoodWithoutAttachPointShowsMeshCopyInRightHand()
        {
            using (Scene s = new Scene())
            {
                ItemDrop.ItemData axe = InteractionGestureTuningTests.Item("$item_axe_bronze");
                axe.m_dropPrefab = new GameObject("AxeBronze");
                s.Meals._settler._body.EquipItem(axe);
                Assert.Equal(1, s.Meals.Withdraw());
                Assert.Equal("CookedMeat", s.Zdo.GetString("isl_meal_visual_prefab"));
                // The food prefab has no attach child, so the fallback copy is used and the native
                // right-item slot in the ZDO is set to 0.
                Assert.True(s.Zdo.GetBool("isl_meal_visual_fallback"));
                Assert.Equal(0, s.Zdo.GetInt(ZDOVars.s_rightItem));
                Assert.NotNull(s.Visual);
                s.Meals._settler.MatchVisualHandsToRealHands(); // skipped while the meal visual shows
                Assert.Equal(0, s.Vis.m_rightItem);

                s.Meals.ClearMealState();
                Assert.Null(s.Visual);
                Assert.False(s.Zdo.GetBool("isl_meal_visual_fallback"));
                // Clearing puts the equipped axe's prefab name hash back into the ZDO.
                Assert.Equal("AxeBronze".GetStableHashCode(), s.Zdo.GetInt(ZDOVars.s_rightItem));
                Object.Destroy(axe.m_dropPrefab);
            }
        }

        [Fact]
        public void AttachableFoodUsesNativeHashOnlyWhileDrawnAtHand()
        {
            using (Scene s = new Scene())
            {
                // An attach child on the prefab makes the food attachable in the native way.
                new GameObject("attach").transform.SetParent(s.Prefab.transform);
                GameObject drawn = new GameObject("drawn", typeof(MeshRenderer));
                drawn.transform.SetParent(s.Hand);
                // An object with a renderer sits at the hand as the current right-item instance,
                // so Withdraw finds something drawn there.
                s.Vis.m_rightItemInstance = drawn;
                s.Meals.Withdraw();
                Assert.Equal("CookedMeat".GetStableHashCode(), s.Vis.m_rightItem);
                Assert.Equal("CookedMeat".GetStableHashCode(), s.Zdo.GetInt(ZDOVars.s_rightItem));
                Assert.False(s.Zdo.GetBool("isl_meal_visual_fallback"));

                s.Meals.ClearMealState();
                Object.Destroy(drawn); // nothing drawn at the hand: mesh copy instead
                // The meal source, the food name and a fresh chest item are set up again before
                // the second Withdraw.
                s.Meals._mealSource = s.Chest.GetComponent<Container>();
                s.Meals._mealFoodName = "$item_cookedmeat";
                s.Chest.GetComponent<Container>().GetInventory().AddItem(s.Food.Clone());
                s.Meals.Withdraw();
                Assert.True(s.Zdo.GetBool("isl_meal_visual_fallback"));
                Assert.Equal(0, s.Zdo.GetInt(ZDOVars.s_rightItem));
            }
        }

        [Fact]
        public void RemoteClientBuildsCopyAndEatAnimationPlaysConsumeEffect()
        {
            using (Scene s = new Scene())
            {
                // With another owner set, this instance acts as a remote client, which builds the
                // copy from the ZDO keys written here after one frame.
                s.Zdo.SetOwner(999L);
                s.Zdo.Set("isl_meal_visual_prefab", "CookedMeat");
                s.Zdo.Set("isl_meal_visual_fallback", true);
                Host.RunFrames(1);
                Assert.NotNull(s.Visual);
                GameObject bread = new GameObject("Bread", typeof(ItemDrop));
                bread.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                bread.AddComponent<MeshRenderer>();
                // Bread gets a mesh and is registered in ObjectDB so that the client can find its
                // prefab by name and copy it.
                ObjectDB.instance.m_items.Add(bread);
                try
                {
                    s.Zdo.Set("isl_meal_visual_prefab", "Bread"); // the owner switched food
                    Host.RunFrames(1);
                    Assert.Null(s.Visual);
                    Assert.NotNull(s.Hand.Find("SolberoMealVisual_Bread"));
                }
                finally { ObjectDB.instance.m_items.Remove(bread); Object.Destroy(bread); }

                s.Meals.PlayEatAnimation();
                // Playing the eat animation fires the body's consume effects exactly once.
                Assert.Single(s.Meals._settler._body.m_consumeItemEffects.Played);
            }
        }
    }
}
