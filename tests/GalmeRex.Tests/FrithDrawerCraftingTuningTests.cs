/*
 * Tests that crafting and settlement supply inside a frith count wood held in item drawers as well
 * as in chests and the pack. The fixture makes player 42 the local player at a frith on the
 * origin, registers Wood and Club in ObjectDB, and calls SettlementSupply.Forget on set-up and in
 * Dispose. Dispose also restores the previous local player and unregisters the prefabs. Drawer
 * writes a prefab name and amount under the keys named by ItemDrawerBridge.Target. Gui sets up a
 * club recipe needing the given wood, and DoCrafting invokes InventoryGui.DoCrafting by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using kg_ItemDrawers;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>Player 42 stands at the centre of a frith at the origin; wood is a known prefab.</summary>
    [Collection("Host")]
    public class FrithDrawerCraftingTuningTests : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Taken at construction so Dispose can put back whatever local player was set before the
        /// test.
        /// </summary>
        private readonly Player _oldLocal = Player.m_localPlayer;
        private readonly Player _player;
        private readonly ItemDrop _wood, _club;

        public FrithDrawerCraftingTuningTests()
        {
            _player = Make("player", Vector3.zero, typeof(Player)).GetComponent<Player>();
            _player.m_playerID = 42L;
            Player.m_localPlayer = _player;
            Make("frith", Vector3.zero, typeof(ZNetView), typeof(Frithstone));
            _wood = Item("Wood", "$item_wood");
            _club = Item("Club", "$item_club");
            SettlementSupply.Forget();
        }

        public void Dispose()
        {
            Player.m_localPlayer = _oldLocal;
            // Each made object is removed from ObjectDB's item list. For the ones never added,
            // Remove just finds nothing.
            foreach (GameObject go in _made) { ObjectDB.instance.m_items.Remove(go); UnityEngine.Object.Destroy(go); }
            SettlementSupply.Forget();
        }

        private GameObject Make(string name, Vector3 at, params Type[] components)
        {
            GameObject go = new GameObject(name, components);
            go.transform.position = at;
            _made.Add(go);
            return go;
        }

        private ItemDrop Item(string prefab, string sharedName)
        {
            ItemDrop drop = Make(prefab, Vector3.zero, typeof(ItemDrop)).GetComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = sharedName;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            ObjectDB.instance.m_items.Add(drop.gameObject);
            return drop;
        }

        private ItemDrop.ItemData Wood(int stack)
        {
            // Each call gives a separate item made from the registered wood, with its own stack
            // count.
            ItemDrop.ItemData item = _wood.m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        /// <summary>A player-built drawer (creator 42) holding amount wood.</summary>
        private ZDO Drawer(Vector3 at, int amount, long creator = 42L)
        {
            // The ZNetView gives the drawer a ZDO to hold its contents, and the Piece carries the
            // creator ID.
            GameObject go = Make("drawer", at, typeof(ZNetView), typeof(Piece), typeof(DrawerComponent));
            go.GetComponent<Piece>().m_creator = creator;
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ItemDrawerBridge.Target.PrefabKey, "Wood");
            zdo.Set(ItemDrawerBridge.Target.AmountKey, amount);
            return zdo;
        }

        private Inventory Chest(Vector3 at, int wood)
        {
            Inventory inventory = Make("chest", at, typeof(Container)).GetComponent<Container>().GetInventory();
            if (wood > 0) inventory.AddItem(Wood(wood));
            return inventory;
        }

        private InventoryGui Gui(int woodNeeded)
        {
            InventoryGui gui = Make("gui", Vector3.zero, typeof(InventoryGui)).GetComponent<InventoryGui>();
            gui.m_craftRecipe = new Recipe { m_item = _club, m_resources = new[] { new Piece.Requirement { m_resItem = _wood, m_amount = woodNeeded } } };
            return gui;
        }

        /// <summary>
        /// AccessTools looks the method up by name, and it is run for the test player.
        /// </summary>
        private void DoCrafting(InventoryGui gui) => AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { _player });

        private int Pack(string name) => _player.GetInventory().CountItems(name);

        [Fact]
        public void CraftCountsDrawersAndChestsAndPaysTheShortfallFromDrawersFirst()
        {
            // The drawer at 5 m and the chest at 3 m both lie inside the frith around the player.
            ZDO drawer = Drawer(new Vector3(5f, 0f, 0f), 3);
            Inventory chest = Chest(new Vector3(3f, 0f, 0f), 5);
            _player.GetInventory().AddItem(Wood(4));
            InventoryGui gui = Gui(10);
            Assert.Equal(4, Pack("$item_wood")); // outside a crafting scope only the pack counts

            DoCrafting(gui); // stock: 4 of 10 wood, nothing crafted

            // Total supply is 4 + 3 + 5 = 12, enough for the 10 wood.
            Assert.Equal(1, Pack("$item_club"));
            Assert.Equal(0, Pack("$item_wood")); // the pack's 4, then the shortfall of 6:
            Assert.Equal(0, drawer.GetInt("Amount")); // 3 from the drawer first,
            Assert.Equal(2, chest.CountItems("$item_wood")); // the other 3 from the chest
        }

        [Fact]
        public void SolberoSupplyCountsDrawersAndFetchesFromThemFirst()
        {
            ZDO drawer = Drawer(new Vector3(5f, 0f, 0f), 7);
            Inventory chest = Chest(new Vector3(3f, 0f, 0f), 5);

            // 7 in the drawer plus 5 in the chest gives 12.
            Assert.Equal(12, SettlementSupply.Count("$item_wood", 1, true)); // stock: 5
            // Asking for 10 takes all 7 from the drawer first, then 3 of the chest's 5, leaving 2.
            Assert.Equal(10, SettlementSupply.FetchIntoPack(_player, "$item_wood", 1, true, 10)); // stock: 5

            Assert.Equal(10, Pack("$item_wood"));
            Assert.Equal(0, drawer.GetInt("Amount"));
            Assert.Equal(2, chest.CountItems("$item_wood"));
        }

        [Fact]
        public void OnlyCoveredPlayerBuiltAccessibleDrawersCount()
        {
            Drawer(new Vector3(5f, 0f, 0f), 1);
            Drawer(new Vector3(60f, 0f, 0f), 10); // beyond the frith's 32 m + 18 m margin
            Drawer(new Vector3(0f, 0f, 5f), 100, creator: 0L); // not placed by a player
            Drawer(new Vector3(-5f, 0f, 0f), 1000);
            // A 2 m ward on the drawer at x = −5 makes it inaccessible, so its 1000 wood is left
            // out.
            Make("ward", new Vector3(-5f, 0f, 0f), typeof(PrivateArea)).GetComponent<PrivateArea>().m_radius = 2f;

            // Of 1 + 10 + 100 + 1000 wood in drawers, only the 1 at x = 5 counts.
            Assert.Equal(1, SettlementSupply.Count("$item_wood", -1, false));
            Assert.Equal(0, SettlementSupply.Count("$item_wood", 2, false)); // no drawer at quality 2
        }

        [Fact]
        public void FirstRequiredItemIsResolvedFromSupplyTheStockPackLacks()
        {
            Drawer(new Vector3(5f, 0f, 0f), 6);
            Recipe recipe = Gui(3).m_craftRecipe;
            recipe.m_resources[0].m_extraAmountOnlyOneIngredient = 2;

            ItemDrop.ItemData item = _player.GetFirstRequiredItem(_player.GetInventory(), recipe, 1, out int amount, out int extra, 2);

            Assert.Equal("$item_wood", item.m_shared.m_name); // stock: null, the pack is empty
            Assert.Equal(1, item.m_quality);
            // The amount is 3 wood per unit times the last argument, 2, which the drawer's 6 just
            // covers.
            Assert.Equal(6, amount);
            Assert.Equal(2, extra);
            // With 3 as the last argument the need is 3 × 3 = 9, more than the drawer holds, so no
            // item is returned.
            Assert.Null(_player.GetFirstRequiredItem(_player.GetInventory(), recipe, 1, out amount, out extra, 3)); // 9 > 6
        }

        [Fact]
        public void CraftWhoseSupplyVanishedIsCancelledWithAMessage()
        {
            ZDO drawer = Drawer(new Vector3(5f, 0f, 0f), 7);
            _player.GetInventory().AddItem(Wood(4));
            InventoryGui gui = Gui(10);
            Assert.True(_player.HaveRequirements(gui.m_craftRecipe, false, 1)); // the panel counts 4 + 7
            drawer.Set("Amount", 0); // another peer empties the drawer before the craft

            DoCrafting(gui);

            // The craft is cancelled: no club is made and the pack's 4 wood are not spent on a
            // craft that cannot finish.
            Assert.Equal(0, Pack("$item_club"));
            Assert.Equal(4, Pack("$item_wood"));
            Assert.Equal("$msg_missingrequirement", _player.Messages.Last());

            _player.transform.position = new Vector3(100f, 0f, 0f); // outside the settlement: pack only
            // Outside the settlement only the pack's 4 wood are counted against the 10 needed.
            Assert.False(_player.HaveRequirements(gui.m_craftRecipe, false, 1));
        }
    }
}
