/*
 * Verifies that picking up a loose drop strips the three inn_ transaction markers from its custom
 * data and keeps any other key. It also checks that one [CARGO-META] line is logged, naming what
 * was removed and what stayed.
 */
using System.Collections.Generic;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class LooseTransientMetadataTuningTests
    {
        [Fact]
        public void PickupDropsSolberoTransactionMarkersAndKeepsOtherKeys()
        {
            var settler = new GameObject("Di").AddComponent<SettlerController>();
            var drop = new GameObject("Wood").AddComponent<ItemDrop>();
            ItemDrop.ItemData item = drop.m_itemData;
            item.m_dropPrefab = drop.gameObject;
            item.m_customData["inn_sort_cargo"] = "1";
            item.m_customData["inn_landed"] = "1";
            item.m_customData["inn_farm_cargo"] = "1";
            item.m_customData["ChestCategories_Favorite"] = "1";
            try
            {
                Assert.True(settler.TryPickup(drop, false));
                // After the pickup only ChestCategories_Favorite remains, and copying the keys
                // into a List lets Assert.Equal compare them as a sequence.
                Assert.Equal(new[] { "ChestCategories_Favorite" }, new List<string>(item.m_customData.Keys));
                Assert.True(HostFixture.Logged("[CARGO-META] Repaired loose Wood before pickup; removed stale [inn_sort_cargo,inn_landed,inn_farm_cargo] and preserved remaining customData=[ChestCategories_Favorite]."));
            }
            finally { Object.Destroy(settler.gameObject); Object.Destroy(drop.gameObject); }
        }
    }
}
