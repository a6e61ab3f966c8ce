/*
 * Covers how FarmerJob marks and hauls harvested crops. A stack counts as cargo when its custom
 * data holds "1" under the inn_farm_cargo key. The tests check which stacks carry that tag after
 * Harvest and after a Tick with a full pack, then whether Tick moves the cargo into a chest.
 * Private fields of FarmerJob are set by reflection to fake the ripe target and the timers, and
 * the static DepositThreshold is saved and restored because other tests share it.
 */
using GalmeRex.Example;
using HarmonyLib;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmerCargoTuningTests
    {
        private const string Mark = "inn_farm_cargo";

        /// <summary>
        /// Builds a loose item with the given name and count and a max stack of 50; passing cargo
        /// adds the tag up front.
        /// </summary>
        private static ItemDrop.ItemData Stack(string name, int count, bool cargo = false)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = count };
            item.m_shared.m_name = name;
            item.m_shared.m_maxStackSize = 50;
            if (cargo) item.m_customData[Mark] = "1";
            return item;
        }

        /// <summary>
        /// Writes a private instance field of FarmerJob by name through Harmony's AccessTools, so
        /// the name must match the field exactly.
        /// </summary>
        private static void Set(FarmerJob job, string field, object value) { AccessTools.Field(typeof(FarmerJob), field).SetValue(job, value); }

        [Fact]
        public void HarvestTagsEveryStackOfTheHarvestedItem()
        {
            GameObject settlerGo = new GameObject("settler", typeof(SettlerController)), produce = new GameObject("Carrot"), plant = new GameObject("Pickable_Carrot");
            try
            {
                // The produce prefab carries the item data the pickable yields, and m_amount 5 on
                // the plant sets how many are harvested.
                produce.AddComponent<ItemDrop>().m_itemData = Stack("$item_carrot", 1);
                Pickable ripe = plant.AddComponent<Pickable>();
                ripe.m_itemPrefab = produce;
                ripe.m_amount = 5;
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                // Expected outcome: older is already full at 50, so the 5 harvested carrots go
                // onto growing, making 3 + 5 = 8. Both carrot stacks end up tagged while stone
                // stays untagged.
                ItemDrop.ItemData growing = Stack("$item_carrot", 3), older = Stack("$item_carrot", 50), stone = Stack("$item_stone", 2);
                settler.Inv.AddItem(older);
                settler.Inv.AddItem(growing);
                settler.Inv.AddItem(stone);
                FarmerJob job = new FarmerJob();
                Set(job, "_ripe", ripe);
                job.Harvest(settler);
                Assert.Equal(8, growing.m_stack);
                Assert.Equal("1", growing.m_customData[Mark]);
                Assert.Equal("1", older.m_customData[Mark]);
                Assert.False(stone.m_customData.ContainsKey(Mark));
            }
            finally
            {
                Object.Destroy(settlerGo);
                Object.Destroy(produce);
                Object.Destroy(plant);
            }
        }

        [Fact]
        public void FullPackCropStacksAreTaggedAndCargoIsHauledAfterFourSecondsWithNothingRipe()
        {
            GameObject settlerGo = new GameObject("settler", typeof(SettlerController)), chestGo = new GameObject("chest");
            CropKind tomato = new CropKind { SeedlingPrefabName = "sapling_cargotomato" };
            tomato.DropNames.Add("$item_cargotomato");
            CropCatalog.Crops.Add(tomato);
            int threshold = FarmerJob.DepositThreshold;
            try
            {
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                // A 2 by 1 inventory, so the tomato and stone stacks fill both slots.
                settler.Inv = new Inventory("pack", null, 2, 1);
                ItemDrop.ItemData crop = Stack("$item_cargotomato", 2), stone = Stack("$item_stone", 2);
                settler.Inv.AddItem(crop);
                settler.Inv.AddItem(stone);
                FarmerJob job = new FarmerJob();
                // No container exists yet, so this Tick can only tag. The tomato stack is tagged
                // because its name is in the crop's DropNames.
                job.Tick(settler); // full pack, no storage yet
                Assert.Equal("1", crop.m_customData[Mark]);
                Assert.False(stone.m_customData.ContainsKey(Mark));

                settler.Inv.RemoveItem(stone);
                FarmerJob.DepositThreshold = 10; // the stock rule would not haul 2 items
                Container chest = chestGo.AddComponent<Container>();
                // Advances one frame with a 5 s step before the timers below are set relative to
                // Time.time.
                Host.RunFrames(1, 5f);
                // Pretends nothing has been pickable for 4.5 s, over the four-second wait, and
                // sets the next search a second into the future.
                Set(job, "_nothingToPickSince", Time.time - 4.5f);
                Set(job, "_searchAt", Time.time + 1f);
                job.Tick(settler);
                Assert.Contains(crop, chest.GetInventory().GetAllItems());
                // FarmCargoCount reports the tagged cargo left in the pack, and zero means none
                // remains.
                Assert.Equal(0, settler.FarmCargoCount());
            }
            finally
            {
                FarmerJob.DepositThreshold = threshold;
                CropCatalog.Crops.Remove(tomato);
                Object.Destroy(settlerGo);
                Object.Destroy(chestGo);
            }
        }

        [Fact]
        public void ZeroDepositThresholdMeansNoEarlyHaulWhileAPositiveOneHauls()
        {
            GameObject settlerGo = new GameObject("settler", typeof(SettlerController)), chestGo = new GameObject("chest");
            int threshold = FarmerJob.DepositThreshold;
            try
            {
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                Container chest = chestGo.AddComponent<Container>();
                ItemDrop.ItemData crop = Stack("$item_carrot", 1, cargo: true);
                settler.Inv.AddItem(crop);
                FarmerJob job = new FarmerJob();
                // With a threshold of 0, the one tagged item stays in the pack after Tick, so 0
                // turns the early haul off instead of acting as a minimum of one.
                FarmerJob.DepositThreshold = 0;
                job.Tick(settler);
                Assert.Contains(crop, settler.Inv.GetAllItems()); // stock: Max(1, 0) = 1 item hauls
                // A threshold of 1 with one tagged item in the pack makes the next Tick move it
                // into the chest.
                FarmerJob.DepositThreshold = 1;
                job.Tick(settler);
                Assert.Contains(crop, chest.GetInventory().GetAllItems());
            }
            finally
            {
                FarmerJob.DepositThreshold = threshold;
                Object.Destroy(settlerGo);
                Object.Destroy(chestGo);
            }
        }
    }
}
