/*
 * Checks how settlers put carried items into item drawers and chests, and how caretaker jobs
 * behave when a chest is open or has no route to it. Each test builds a settler and storage
 * objects around the kit's shared origin. It then calls HaulToStorage or CaretakerJob.Pursue
 * directly and checks inventories, goals and status text. A finally block destroys everything it
 * created, so later tests start from an empty scene.
 */
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which matters here because every test
    /// places objects around the same origin.
    /// </summary>
    [Collection("Host")]
    public class StorageBehaviorTuningTests
    {
        [Fact]
        public void WorkerWithoutWorkChestHaulsIntoAMatchingDrawer()
        {
            SettlerController settler = CaretakerKit.Settler(role: SettlerRole.Lumberjack);
            // Both drawers start as plain ZNetView objects, and the bridge Targets below make each
            // one hold a single item name with a capacity of 100.
            GameObject near = new GameObject("drawer", typeof(ZNetView)), far = new GameObject("drawer", typeof(ZNetView));
            near.transform.position = CaretakerKit.Origin + new Vector3(2f, 0f, 0f);
            // This drawer is 6 units away and 1 unit up, and the second haul treats it as out of
            // reach.
            far.transform.position = CaretakerKit.Origin + new Vector3(0f, 1f, 6f);
            Container roleChest = null;
            try
            {
                ItemDrawerBridge.Target drawer = new ItemDrawerBridge.Target(near, "$item_wood", 100);
                new ItemDrawerBridge.Target(far, "$item_stone", 100);
                settler.Inv.AddItem(CaretakerKit.Item("$item_wood", 10));
                settler.Inv.AddItem(CaretakerKit.Item("$item_stone", 4));
                Assert.True(settler.HaulToStorage("$inn_doing_carrying_in")); // stock: no chest, nothing done
                // One call moves all the wood into the near drawer, while the stone stays carried
                // because its drawer is too far away.
                Assert.Equal(10, drawer.Amount);
                Assert.Equal(0, settler.Inv.CountItems("$item_wood"));
                Assert.Equal("$inn_doing_putting_away", settler.CurrentStatusText);

                Assert.True(settler.HaulToStorage(null)); // the stone drawer is out of reach: walk to it
                // The goal keeps the drawer's x and z but drops its height of 1 to the origin's
                // level, and the settler is to stop 0.45 short of it.
                Assert.Equal(CaretakerKit.Origin + new Vector3(0f, 0f, 6f), settler.Goal.Value);
                Assert.Equal(0.45f, settler.GoalStop);
                Assert.Equal("$inn_doing_carrying_in", settler.CurrentStatusText);
                Assert.Equal(4, settler.Inv.CountItems("$item_stone"));

                roleChest = CaretakerKit.Chest(new Vector3(-2f, 0f, 0f));
                // This ZDO key marks the chest as an intake chest, so the next haul sends the
                // stone there instead of to the distant drawer.
                roleChest.GetComponent<ZNetView>().GetZDO().Set("inn_intake_roles", 1);
                Assert.True(settler.HaulToStorage("$inn_doing_carrying_in")); // Lumberjack work chest: stock haul
                Assert.Equal(4, roleChest.GetInventory().CountItems("$item_stone"));
            }
            finally { CaretakerKit.Destroy(settler, near.transform, far.transform, roleChest); }
        }

        [Fact]
        public void DrawerTakesWhatTheBridgeReportsFreeThenIsSkipped()
        {
            SettlerController settler = CaretakerKit.Settler(role: SettlerRole.Lumberjack);
            GameObject capped = new GameObject("drawer", typeof(ZNetView), typeof(kg_ItemDrawers.DrawerComponent));
            capped.transform.position = CaretakerKit.Origin + new Vector3(2f, 0f, 0f);
            // MaxAmount on the drawer component caps what the bridge reports as free, below the
            // Target's capacity of 100.
            capped.GetComponent<kg_ItemDrawers.DrawerComponent>().MaxAmount = 30;
            try
            {
                ItemDrawerBridge.Target drawer = new ItemDrawerBridge.Target(capped, "$item_wood", 100) { Amount = 22 };
                settler.Inv.AddItem(CaretakerKit.Item("$item_wood", 12));
                Assert.True(settler.HaulToStorage("$inn_doing_carrying_in"));
                // Only 30 - 22 = 8 wood fits, so the drawer reaches 30 and the settler keeps 12 -
                // 8 = 4.
                Assert.Equal(30, drawer.Amount);
                Assert.Equal(4, settler.Inv.CountItems("$item_wood"));
                Assert.False(settler.HaulToStorage("$inn_doing_carrying_in")); // full now, no chest either: nothing done
                Assert.Equal(4, settler.Inv.CountItems("$item_wood"));
            }
            finally { CaretakerKit.Destroy(settler, capped.transform); }
        }

        [Fact]
        public void DrawerHaulLeavesTheStackTheSettlerKeeps()
        {
            SettlerController settler = CaretakerKit.Settler(role: SettlerRole.Lumberjack);
            GameObject near = new GameObject("drawer", typeof(ZNetView));
            near.transform.position = CaretakerKit.Origin + new Vector3(2f, 0f, 0f);
            try
            {
                ItemDrawerBridge.Target drawer = new ItemDrawerBridge.Target(near, "$item_wood", 100);
                ItemDrop.ItemData kept = CaretakerKit.Item("$item_wood", 1);
                // The tool has the same name as the wood, so the asserts below show that a
                // matching name alone doesn't send a stack to the drawer.
                kept.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool; // equipable: not depositable
                kept.m_shared.m_maxStackSize = 1;
                settler.Inv.AddItem(kept);
                settler.Inv.AddItem(CaretakerKit.Item("$item_wood", 10));
                Assert.True(settler.HaulToStorage("$inn_doing_carrying_in"));
                // Exactly the 10 plain wood arrive, and the tool stack stays with the settler.
                Assert.Equal(10, drawer.Amount);
                Assert.Contains(kept, settler.Inv.GetAllItems());
            }
            finally { CaretakerKit.Destroy(settler, near.transform); }
        }

        [Fact]
        public void CaretakerWaitsForAnOpenChestItStillNeeds()
        {
            SettlerController settler = CaretakerKit.Settler();
            Container source = CaretakerKit.Chest(new Vector3(-2f, 0f, 0f), "$item_wood", 2), target = CaretakerKit.Chest(new Vector3(2.5f, 0f, 0f));
            try
            {
                // The job is set up through its fields: sort 2 wood from source to target, with
                // nothing fetched yet.
                CaretakerJob job = new CaretakerJob { _chore = CaretakerJob.Chore.SortToChest, _sourceChest = source, _target = target.gameObject, _wantedItem = "$item_wood", _remaining = 2 };
                target.SetInUse(true);
                Assert.True(job.Pursue(settler)); // stock: abandons the open target
                Assert.Equal("$inn_doing_caretaker_sort", settler.CurrentStatusText);
                Assert.Null(settler.Goal);

                target.SetInUse(false);
                source.SetInUse(true);
                Assert.True(job.Pursue(settler)); // wood not yet fetched: wait
                // With the target free but the source open, the settler waits without a goal
                // because it still needs the wood.
                Assert.Equal("$inn_doing_caretaker_sort_fetch", settler.CurrentStatusText);
                Assert.Null(settler.Goal);

                // sortCargo marks these 2 wood as already fetched, so an open source no longer
                // holds the job back.
                settler.Inv.AddItem(CaretakerKit.Item("$item_wood", 2, sortCargo: true));
                Assert.True(job.Pursue(settler)); // stock: abandons for the open source
                Assert.Equal(target.transform.position, settler.Goal.Value);
                // The settler now heads for the target, and the source no longer counts as managed
                // storage for this settler.
                Assert.False(SettlementStorage.IsManaged(settler, source));
            }
            finally { CaretakerKit.Destroy(settler, source, target); }
        }

        [Fact]
        public void BlockedCaretakerFillsUpFromAChestWithinReach()
        {
            SettlerController settler = CaretakerKit.Settler();
            Container chest = CaretakerKit.Chest(new Vector3(3f, 0f, 0f), "$item_wood", 3);
            try
            {
                CaretakerJob job = new CaretakerJob { _chore = CaretakerJob.Chore.CollectMore, _target = chest.gameObject, _wantedItem = "$item_wood" };
                // PathBlocked makes the AI report no route, yet the chest 3 units away is still
                // close enough to take from.
                settler.Ai.PathBlocked = true;
                Assert.True(job.Pursue(settler)); // stock: no route, the job is abandoned
                // One Pursue moves all 3 wood and empties the chest.
                Assert.Equal(3, settler.Inv.CountItems("$item_wood"));
                Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
            }
            finally { CaretakerKit.Destroy(settler, chest); }
        }
    }
}
