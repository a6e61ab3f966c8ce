/*
 * Checks how item reservations recorded through SettlementChores steer a caretaker's drawer
 * sorting. The first test reserves part of a chest's wood under another caretaker's id and expects
 * FindSortingOffer to refuse until that reservation is set back to zero. The second primes a
 * CaretakerJob with a SortToDrawer chore and expects Begin to record its remaining count as a
 * reservation. Each finally block sets the reservations back to zero, because SettlementChores
 * keeps them beyond the objects a test destroys.
 */
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class CaretakerItemReservationTuningTests
    {
        /// <summary>
        /// A fixed id that belongs to no settler built here, so its reservations can be told apart
        /// from the settler's own.
        /// </summary>
        private static readonly ZDOID OtherCaretaker = new ZDOID(77L, 1u);

        [Fact]
        public void ItemReservedByAnotherCaretakerIsNotOfferedToADrawer()
        {
            SettlerController settler = CaretakerKit.Settler();
            Container source = CaretakerKit.Chest(new Vector3(2f, 0f, 0f), "$item_wood", 10);
            GameObject drawerGo = new GameObject("drawer", typeof(ZNetView));
            drawerGo.transform.position = CaretakerKit.Origin + new Vector3(0f, 0f, 2f);
            try
            {
                ItemDrawerBridge.Target drawer = new ItemDrawerBridge.Target(drawerGo, "$item_wood", 100);
                // Reserves 4 of the chest's 10 wood, leaving 6 that no one has claimed.
                SettlementChores.WillTake(source, "$item_wood", 4, OtherCaretaker);
                CaretakerJob job = new CaretakerJob();
                Assert.False(job.FindSortingOffer(settler, source)); // stock: offers the 6 unreserved to the drawer
                Assert.Equal(CaretakerJob.Chore.Nothing, job._chore);
                // The drawer can still take the wood, so the refused offer above comes from the
                // reservation alone.
                Assert.True(ItemDrawerBridge.CanStore(source.GetInventory().GetAllItems()[0], drawer));

                // A count of zero clears the reservation, after which the same job finds the
                // offer.
                SettlementChores.WillTake(source, "$item_wood", 0, OtherCaretaker);
                Assert.True(job.FindSortingOffer(settler, source));
                Assert.Equal(CaretakerJob.Chore.SortToDrawer, job._chore);
            }
            finally
            {
                SettlementChores.WillTake(source, "$item_wood", 0, OtherCaretaker);
                CaretakerKit.Destroy(settler, source, drawerGo.transform);
            }
        }

        [Fact]
        public void BeginningADrawerSortReservesTheSourceItems()
        {
            SettlerController settler = CaretakerKit.Settler();
            Container source = CaretakerKit.Chest(new Vector3(2f, 0f, 0f), "$item_wood", 10);
            GameObject drawerGo = new GameObject("drawer", typeof(ZNetView));
            try
            {
                CaretakerJob job = new CaretakerJob { _chore = CaretakerJob.Chore.SortToDrawer, _sourceChest = source, _target = drawerGo, _wantedItem = "$item_wood", _remaining = 7 };
                Assert.True(job.Begin(settler));
                // Asked on behalf of OtherCaretaker the count is 7, and asked with the settler's
                // own id it is 0, so Begin filed the 7 under the settler and a caller's own
                // reservation is left out of the count.
                Assert.Equal(7, SettlementChores.BeingTakenFrom(source, "$item_wood", OtherCaretaker)); // stock: 0
                Assert.Equal(0, SettlementChores.BeingTakenFrom(source, "$item_wood", settler.PersistentId));
            }
            finally
            {
                SettlementChores.WillTake(source, "$item_wood", 0, settler.PersistentId);
                CaretakerKit.Destroy(settler, source, drawerGo.transform);
            }
        }
    }
}
