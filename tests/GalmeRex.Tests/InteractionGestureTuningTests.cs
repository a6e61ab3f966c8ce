/*
 * Checks that settler actions play the "interact" animation trigger once per real gesture: chest
 * deposits, pickups, caretaker feeding, tool repair and drawer deposits. Each test counts the
 * triggers recorded by the settler's ZSyncAnimation. Host.RunFrames between actions keeps a later
 * gesture from being folded into the earlier one.
 */
using System.Linq;
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class InteractionGestureTuningTests
    {
        /// <summary>
        /// Internal so that other test classes, such as the meal visual tests, can reuse it to
        /// build named item stacks.
        /// </summary>
        internal static ItemDrop.ItemData Item(string name, int stack = 1)
        {
            return new ItemDrop.ItemData { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50 } };
        }

        /// <summary>
        /// Counts only "interact" triggers, so other animations the settler plays don't change the
        /// totals.
        /// </summary>
        private static int Interacts(GameObject go) { return go.GetComponent<ZSyncAnimation>().Triggers.Count(t => t == "interact"); }

        [Fact]
        public void SuccessfulDepositPlaysInteractOnceFailedDoesNot()
        {
            GameObject go = new GameObject("settler", typeof(ZSyncAnimation)), chest = new GameObject("chest", typeof(Container));
            try
            {
                SettlerController settler = go.AddComponent<SettlerController>();
                settler._inv.AddItem(Item("$item_wood", 3));
                Assert.Equal(3, settler.DepositInto(chest.GetComponent<Container>()));
                Assert.Equal(1, Interacts(go));
                settler._inv.AddItem(Item("$item_wood", 2));
                settler.DepositInto(chest.GetComponent<Container>()); // within 0.35 s: coalesced
                Assert.Equal(1, Interacts(go));
                Host.RunFrames(4);
                // The earlier deposits left no wood in the inventory, so this call moves nothing,
                // returns 0 and must add no trigger.
                Assert.Equal(0, settler.DepositInto(chest.GetComponent<Container>()));
                Assert.Equal(1, Interacts(go));
            }
            finally { Object.Destroy(go); Object.Destroy(chest); }
        }

        [Fact]
        public void PickupFeedRepairAndDrawerDepositPlayInteract()
        {
            GameObject go = new GameObject("settler", typeof(ZSyncAnimation)), drop = new GameObject("drop", typeof(ItemDrop));
            try
            {
                SettlerController settler = go.AddComponent<SettlerController>();
                drop.GetComponent<ItemDrop>().m_itemData = Item("$item_stone");
                Assert.True(settler.TryPickup(drop.GetComponent<ItemDrop>(), false));
                Assert.Equal(1, Interacts(go));

                Host.RunFrames(4);
                // Feed runs on a fresh job that wants the stone just picked up.
                new CaretakerJob { _wantedItem = "$item_stone" }.Feed(settler);
                Assert.Equal(2, Interacts(go));

                Host.RunFrames(4);
                ItemDrop.ItemData axe = Item("$item_axe");
                axe.m_shared.m_useDurability = true;
                // Zero durability on an axe that uses durability gives RepairAllTools something to
                // repair, so a trigger is expected.
                axe.m_durability = 0f;
                settler._inv.AddItem(axe);
                settler.RepairAllTools();
                Assert.Equal(3, Interacts(go));

                Host.RunFrames(4);
                settler._inv.AddItem(Item("$item_wood", 2));
                // Returns the two wood just added and brings the running count to four.
                Assert.Equal(2, ItemDrawerBridge.Deposit(settler._inv, new ItemDrawerBridge.Target(), "$item_wood", "Wood", 5, 1));
                Assert.Equal(4, Interacts(go));
            }
            finally { Object.Destroy(go); Object.Destroy(drop); }
        }
    }
}
