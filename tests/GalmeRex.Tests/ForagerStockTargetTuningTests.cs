/*
 * Tests that the forage search skips item types whose production target the settlement already
 * meets. With a target of 5 raspberries and 5 in a chest, the search passes over two nearer
 * raspberry bushes and picks the blueberry bush 10 m away. IsForageTarget asked outside a search
 * still accepts a raspberry bush. Bush records every object it creates in made, so the finally
 * block can destroy them all.
 */
using System.Collections.Generic;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class ForagerStockTargetTuningTests
    {
        private static GameObject Bush(List<GameObject> made, string item, float x)
        {
            GameObject prefab = new GameObject(item), bush = new GameObject("Pickable_" + item);
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = item;
            bush.AddComponent<Pickable>().m_itemPrefab = prefab;
            bush.transform.position = new Vector3(x, 0f, 0f);
            made.Add(prefab);
            made.Add(bush);
            return bush;
        }

        [Fact]
        public void ForageSearchSkipsItemsWhoseStockTargetIsMet()
        {
            List<GameObject> made = new List<GameObject>();
            GameObject settlerGo = new GameObject("forager", typeof(SettlerController)), chestGo = new GameObject("chest");
            made.Add(settlerGo);
            made.Add(chestGo);
            try
            {
                // Targets is static, so the entry is removed again in finally to keep it out of
                // other tests.
                SettlementProduction.Targets["$item_raspberries"] = 5;
                ItemDrop.ItemData stored = new ItemDrop.ItemData { m_stack = 5 };
                stored.m_shared.m_name = "$item_raspberries";
                stored.m_shared.m_maxStackSize = 50;
                // The stack size of 50 lets all 5 raspberries sit in one stack.
                chestGo.AddComponent<Container>().GetInventory().AddItem(stored); // target of 5 met
                Pickable near = Bush(made, "$item_raspberries", 2f).GetComponent<Pickable>();
                // A second raspberry bush shows that the skip covers every bush of the met item,
                // not only the nearest.
                Bush(made, "$item_raspberries", 3f);
                Pickable blue = Bush(made, "$item_blueberries", 10f).GetComponent<Pickable>();
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                GalmeRex.Example.Host.RunFrames(1); // the scene cache sees the new bushes from the next frame

                Assert.True(settler.TryFindForageTarget(out Pickable found));
                Assert.Same(blue, found); // stock: the raspberry bush 2 m away
                Assert.True(settler.IsForageTarget(near)); // outside a search the stock answer stands
            }
            finally
            {
                SettlementProduction.Targets.Remove("$item_raspberries");
                foreach (GameObject go in made) Object.Destroy(go);
            }
        }
    }
}
