/*
 * Checks that an open chest still counts toward settlement stock but is not treated as managed
 * storage that settlers may use.
 */
using System.Collections.Generic;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class StockCensusInUseTuningTests
    {
        [Fact]
        public void OpenChestCountsInStockButStaysUnusable()
        {
            SettlerController settler = CaretakerKit.Settler();
            Container chest = CaretakerKit.Chest(new Vector3(3f, 0f, 0f), "$item_wood", 5);
            try
            {
                // Marking the chest in use stands for a player having it open.
                chest.SetInUse(true);
                Dictionary<string, int> stock = SettlementStock.Take(settler);
                Assert.True(stock.TryGetValue("$item_wood", out int wood)); // stock: the open chest is left out
                Assert.Equal(5, wood);
                // The chest is counted but excluded: it is not managed, and InUse reports it as
                // open.
                Assert.False(SettlementStorage.IsManaged(settler, chest));
                Assert.True(SettlementStorage.InUse(chest));
            }
            finally { CaretakerKit.Destroy(settler, chest); }
        }
    }
}
