/*
 * These tests check how the tuned CaretakerJob finishes sorting chores. A stalled caretaker with
 * cargo deposits into a chest from within reach, drawer cargo is put away without walking all the
 * way in, and a job still holding items does not collect from another source. Settlers, chests and
 * items come from CaretakerKit, and the job is set up directly through its chore, target, wanted
 * item and remaining count. Each test cleans up its settler, containers and any NavMesh ground in
 * finally.
 */
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class CaretakerBehaviorTuningTests
    {
        /// <summary>
        /// Each call adds 2 more sorting-cargo wood to the settler and builds a job to carry 2 wood
        /// to the target, so repeated calls add up in the inventory.
        /// </summary>
        private static CaretakerJob Sort(SettlerController settler, GameObject target, CaretakerJob.Chore chore)
        {
            settler.Inv.AddItem(CaretakerKit.Item("$item_wood", 2, sortCargo: true));
            return new CaretakerJob { _chore = chore, _target = target, _wantedItem = "$item_wood", _remaining = 2 };
        }

        [Fact]
        public void StalledCaretakerWithinReachDepositsIntoTheChest()
        {
            SettlerController settler = CaretakerKit.Settler();
            Container chest = CaretakerKit.Chest(new Vector3(1.8f, 0f, 0f));
            // The only walkable ground is where the settler stands: 1.8 m from the chest, inside
            // the 2.8 m reach but never within stock's 1.5 m arrival distance.
            UnityEngine.AI.NavMesh.Ground.Add(CaretakerKit.Origin);
            try
            {
                CaretakerJob job = Sort(settler, chest.gameObject, CaretakerJob.Chore.SortToChest);
                settler.Ai.PathBlocked = true;
                Assert.True(job.Pursue(settler)); // stock: no route, the job is abandoned
                // The blocked route still ends with the 2 carried wood in the chest, delivered
                // from 1.8 m.
                Assert.Equal(2, chest.GetInventory().CountItems("$item_wood"));

                job = Sort(settler, chest.gameObject, CaretakerJob.Chore.SortToChest);
                settler.Ai.PathBlocked = false;
                Assert.True(job.Pursue(settler));
                // With a route open, the first Pursue keeps the cargo while the settler tries to
                // move.
                Assert.Equal(2, settler.Inv.CountItems("$item_wood"));
                Host.RunFrames(31);
                Assert.True(job.Pursue(settler)); // 3 s without moving
                // After the stall the second batch goes in, giving 2 + 2 = 4 in the chest and 0 on
                // the settler.
                Assert.Equal(4, chest.GetInventory().CountItems("$item_wood"));
                Assert.Equal(0, settler.Inv.CountItems("$item_wood"));
            }
            finally { UnityEngine.AI.NavMesh.Ground.Clear(); CaretakerKit.Destroy(settler, chest); }
        }

        [Fact]
        public void CarriedDrawerCargoIsPutAwayFromWithinReach()
        {
            SettlerController settler = CaretakerKit.Settler();
            GameObject drawerGo = new GameObject("drawer", typeof(ZNetView));
            drawerGo.transform.position = CaretakerKit.Origin + new Vector3(2f, 0f, 0f);
            try
            {
                ItemDrawerBridge.Target drawer = new ItemDrawerBridge.Target(drawerGo, "$item_wood", 100);
                CaretakerJob job = Sort(settler, drawerGo, CaretakerJob.Chore.SortToDrawer);
                // Giving the job the bridge's target makes deposits go into the drawer's stored
                // Amount.
                job._drawerTarget = drawer;
                Assert.True(job.Pursue(settler));
                Assert.Equal(2, drawer.Amount); // stock: still walking to within 1.5 m
                // The delivery from 2 m also ends the chore.
                Assert.Equal(CaretakerJob.Chore.Nothing, job._chore);

                settler.Inv.AddItem(CaretakerKit.Item("$item_wood", 2)); // not sorting cargo: no shortcut
                job = new CaretakerJob { _chore = CaretakerJob.Chore.SortToDrawer, _target = drawerGo, _drawerTarget = drawer, _wantedItem = "$item_wood", _remaining = 2 };
                settler.Ai.PathBlocked = true;
                Assert.True(job.Pursue(settler)); // stock: no route, the job is abandoned
                Assert.Equal(4, drawer.Amount);
            }
            finally { CaretakerKit.Destroy(settler, drawerGo.transform); }
        }

        [Fact]
        public void PendingCargoIsDeliveredBeforeCollectingMore()
        {
            SettlerController settler = CaretakerKit.Settler();
            Container source = CaretakerKit.Chest(new Vector3(2f, 0f, 0f)), more = CaretakerKit.Chest(new Vector3(4f, 0f, 0f), "$item_wood", 3);
            try
            {
                // The job still expects 2 wood, and the second source has 3 to offer.
                CaretakerJob job = new CaretakerJob { _chore = CaretakerJob.Chore.SortToChest, _sourceChest = source, _wantedItem = "$item_wood", _remaining = 2 };
                job._sources.AddRange(new[] { source, more });
                // While items are still owed, the job neither moves to the other source nor
                // changes its chore.
                Assert.False(job.TryCollectFromAnother(settler)); // stock: goes to the other source
                Assert.Equal(CaretakerJob.Chore.SortToChest, job._chore);
                job._remaining = 0;
                // With nothing remaining, it takes the next listed source as its target.
                Assert.True(job.TryCollectFromAnother(settler));
                Assert.Equal(more.gameObject, job._target);
            }
            finally { CaretakerKit.Destroy(settler, source, more); }
        }
    }
}
