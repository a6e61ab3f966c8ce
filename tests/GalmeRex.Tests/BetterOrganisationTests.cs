/*
 * These tests check the answers that ChestSortRules gives for chests whose rules come from a
 * ChestConfig stored by ChestConfigStore. They also cover how those answers combine with Solbero's
 * own ZDO sort keys, item drawers, favourites, the chest sort panel and the rolling refresh that
 * rewrites chest ZDOs. Each test builds GameObjects through Item and Chest and records them in
 * _made. Dispose destroys them and runs 20 host frames, so the refresh drops their rules before
 * the next test. Item prefabs go into the shared ObjectDB.instance and are reused across tests,
 * and every test shares the host's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestCategories.Categories;
using ChestCategories.Chests;
using ChestCategories.Features;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>
    /// xUnit never runs tests in the same named collection in parallel, so these tests can share
    /// the one host and its ObjectDB without racing each other.
    /// </summary>
    [Collection("Host")]
    public class BetterOrganisationTests : IDisposable
    {
        /// <summary>
        /// Holds every chest, drawer, settler and panel a test creates, so Dispose can destroy them
        /// even when an assertion fails.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        /// <summary>
        /// xUnit builds a new instance for each test, so Wood, Stone and Resin are ensured before
        /// every test; Item skips any prefab the ObjectDB already returns.
        /// </summary>
        public BetterOrganisationTests()
        {
            foreach (string name in new[] { "Wood", "Stone", "Resin" }) Item(name);
        }

        /// <summary>
        /// Returns the ObjectDB prefab when one exists, otherwise registers a material prefab whose
        /// shared name is "$item_" plus the lower-cased prefab name, with stacks of up to 50. For
        /// example, "Tin" becomes "$item_tin", and a second call returns the registered object
        /// rather than adding a duplicate.
        /// </summary>
        private GameObject Item(string prefab)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go != null) return go;
            go = new GameObject(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            // Links the item data back to its own prefab, so data cloned from it in Stack refers
            // to this object.
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        /// <summary>
        /// Places a networked container at the given position and stores its config; passing null
        /// gives a chest with no Better Organisation rule.
        /// </summary>
        private Container Chest(Vector3 at, ChestConfig config)
        {
            GameObject go = new GameObject("chest");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Container chest = go.AddComponent<Container>();
            ChestConfigStore.Put(chest, config);
            _made.Add(go);
            return chest;
        }

        /// <summary>
        /// The include list takes prefab names such as "Wood", which the rules read back as
        /// "$item_wood".
        /// </summary>
        private static ChestConfig Config(int priority, params string[] include)
        {
            ChestConfig config = new ChestConfig { Priority = priority };
            config.IncludeItems.AddRange(include);
            return config;
        }

        public void Dispose()
        {
            // Destroy takes effect at the end of the frame, so the frames run below also let the
            // objects actually go away.
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
            // The rolling refresh drops the destroyed chests' rules before the next test.
            GalmeRex.Example.Host.RunFrames(20);
        }

        [Fact]
        public void ManagedChestAnswersFromBetterOrganisationRules()
        {
            // Priority 3 with only Wood included, which the asserts below read back as the item
            // list, acceptance and precision.
            Container managed = Chest(new Vector3(5, 0, 0), Config(3, "Wood"));
            Container catchAll = Chest(new Vector3(6, 0, 0), null);
            Container native = Chest(new Vector3(7, 0, 0), null);
            // These two ZDO keys are Solbero's own sort configuration; this chest has no
            // ChestConfig, so only they apply.
            native.GetComponent<ZNetView>().GetZDO().Set("inn_sort_configured", true);
            native.GetComponent<ZNetView>().GetZDO().Set("inn_sort_items", "$item_wood");

            Assert.True(ChestSortRules.IsConfigured(managed));
            // An include list alone sets no kind flags, so the kinds value stays 0.
            Assert.Equal(0, ChestSortRules.KindsOf(managed));
            Assert.Equal(new[] { "$item_wood" }, ChestSortRules.ReadItems(managed).ToArray());
            Assert.True(ChestSortRules.Accepts(managed, "$item_wood"));
            Assert.False(ChestSortRules.Accepts(managed, "$item_stone"));
            // An empty item name is never accepted, even by a configured chest.
            Assert.False(ChestSortRules.Accepts(managed, ""));
            // Precision for an accepted item is the chest's priority, here 3; a rejected item gets
            // int.MaxValue, which ranks below every real priority.
            Assert.Equal(3, ChestSortRules.Precision(managed, "$item_wood"));
            Assert.Equal(int.MaxValue, ChestSortRules.Precision(managed, "$item_stone"));

            // A chest without any rule takes anything, except what a managed chest takes.
            Assert.False(ChestSortRules.Accepts(catchAll, "$item_wood"));
            // Stone is taken because no managed chest claims it, unlike wood.
            Assert.True(ChestSortRules.Accepts(catchAll, "$item_stone"));
            // Even so, the catch-all reports no precision for wood.
            Assert.Equal(int.MaxValue, ChestSortRules.Precision(catchAll, "$item_wood"));
            // A chest with Solbero's own rule keeps it.
            Assert.True(ChestSortRules.Accepts(native, "$item_wood"));
        }

        [Fact]
        public void DestroyedManagedChestStopsSteeringItsItems()
        {
            // Tin is registered only here, so no chest from another test can be the one that
            // claims it.
            Item("Tin");
            Container managed = Chest(new Vector3(8, 0, 0), Config(5, "Tin"));
            Container plain = Chest(new Vector3(9, 0, 0), null);
            Assert.True(ChestSortRules.Accepts(managed, "$item_tin"));
            // While the managed chest exists, the plain chest gives up tin.
            Assert.False(ChestSortRules.Accepts(plain, "$item_tin"));

            UnityEngine.Object.Destroy(managed.gameObject);
            // 20 frames let the rolling refresh notice that the chest is gone and forget its rule.
            GalmeRex.Example.Host.RunFrames(20);

            Assert.True(ChestSortRules.Accepts(plain, "$item_tin"));
        }

        [Fact]
        public void WithTheIntegrationOffAChestWithoutRulesKeepsSolberosAnswer()
        {
            Item("Copper");
            Container managed = Chest(new Vector3(10, 0, 0), Config(5, "Copper"));
            Container plain = Chest(new Vector3(11, 0, 0), null);
            Assert.True(ChestSortRules.Accepts(managed, "$item_copper"));
            // Binding the same section and key returns the entry already in use, so setting its
            // Value switches the integration live.
            var integrate = GalmeRex.Example.Host.GalmeRex.Config.Bind("Better Organisation", "IntegrateWithSolbero", true);
            try
            {
                // With the integration off, the plain chest answers as Solbero would and takes
                // copper even though a managed chest also does.
                integrate.Value = false;
                Assert.True(ChestSortRules.Accepts(plain, "$item_copper"));
            }
            finally { integrate.Value = true; }
        }

        [Fact]
        public void AcceptedSetFollowsLinksExcludesStashAndPriorityBounds()
        {
            CategoryGroup building = new CategoryGroup("building");
            Category resins = new Category("resins", new CategoryGroup("misc"), "$item_resin");
            Category timber = new Category("timber", building, "$item_wood");
            // The categories are added to the shared list only for this test and removed in
            // finally.
            CategoryService.All.Add(resins);
            CategoryService.All.Add(timber);
            try
            {
                // Priority 150 is read back as 99 and priority 0 as 1, so precision is kept within
                // 1 to 99.
                ChestConfig byCategory = Config(150);
                // A link may name a single category; here it yields that category's one item,
                // "$item_resin".
                byCategory.Links.Add("resins");
                ChestConfig byGroup = Config(0);
                // A link may also name a group, which brings in the items of its categories;
                // "building" holds only timber, so the list is "$item_wood".
                byGroup.Links.Add("building");
                ChestConfig everythingButWood = Config(5);
                everythingButWood.AcceptsEverything = true;
                // The exclude entry is a prefab name like the include list, so "wood" removes
                // "$item_wood" from a chest that otherwise takes everything.
                everythingButWood.ExcludeItems.Add("wood");
                ChestConfig noStash = Config(5, "Stone");
                // With stash turned off the chest still counts as configured but accepts nothing,
                // not even the stone it includes.
                noStash.AcceptsStash = false;

                Container a = Chest(new Vector3(100, 0, 0), byCategory);
                Container b = Chest(new Vector3(101, 0, 0), byGroup);
                Container c = Chest(new Vector3(102, 0, 0), everythingButWood);
                Container d = Chest(new Vector3(103, 0, 0), noStash);

                Assert.Equal(new[] { "$item_resin" }, ChestSortRules.ReadItems(a).ToArray());
                Assert.Equal(99, ChestSortRules.Precision(a, "$item_resin"));
                Assert.Equal(new[] { "$item_wood" }, ChestSortRules.ReadItems(b).ToArray());
                Assert.Equal(1, ChestSortRules.Precision(b, "$item_wood"));
                Assert.True(ChestSortRules.Accepts(c, "$item_stone"));
                Assert.False(ChestSortRules.Accepts(c, "$item_wood"));
                Assert.True(ChestSortRules.IsConfigured(d));
                Assert.False(ChestSortRules.Accepts(d, "$item_stone"));
            }
            finally
            {
                CategoryService.All.Remove(resins);
                CategoryService.All.Remove(timber);
            }
        }

        [Fact]
        public void MatchingDrawerNearTheSettlementBeatsAChestOfPriorityTwoOrMore()
        {
            GameObject settlerObject = new GameObject("settler");
            _made.Add(settlerObject);
            SettlerController settler = settlerObject.AddComponent<SettlerController>();
            // The settlement is centred at the origin with a 30 m scan radius, and the matching
            // drawer sits 2 m from it.
            settler.Home = Vector3.zero;
            settler.SettlementScanRadius = 30f;
            GameObject drawer = new GameObject("drawer");
            drawer.transform.position = new Vector3(2, 0, 0);
            _made.Add(drawer);
            // A wood drawer with a capacity of 100 and room to spare.
            new ItemDrawerBridge.Target(drawer, "$item_wood", 100);
            Container priority3 = Chest(new Vector3(35, 0, 0), Config(3, "Wood"));
            Container priority1 = Chest(new Vector3(36, 0, 0), Config(1, "Wood"));
            // The priority-3 chests at 35 m and 45 m show where the drawer's effect stops: the
            // first loses wood to the drawer, the second keeps its precision of 3.
            Container far = Chest(new Vector3(45, 0, 0), Config(3, "Wood"));
            Assert.Equal(3, ChestSortRules.Precision(priority3, "$item_wood"));

            // Each scan records the drawers it finds, and ChestSortRules consults that record when
            // computing precision.
            ItemDrawerBridge.FindTargets(settler);

            // Priority 3 yields to the drawer, but priority 1 still wins over it, as the next
            // assert shows.
            Assert.Equal(int.MaxValue, ChestSortRules.Precision(priority3, "$item_wood"));
            Assert.Equal(1, ChestSortRules.Precision(priority1, "$item_wood"));
            Assert.Equal(3, ChestSortRules.Precision(far, "$item_wood"));
            // The record of the scan is trusted for two seconds.
            GalmeRex.Example.Host.RunFrames(25);
            // Once the record has expired, the chest's own priority applies again.
            Assert.Equal(3, ChestSortRules.Precision(priority3, "$item_wood"));

            // A drawer the drawer bridge reports full does not count.
            GameObject full = new GameObject("full drawer", typeof(ZNetView), typeof(kg_ItemDrawers.DrawerComponent));
            full.transform.position = new Vector3(3, 0, 0);
            _made.Add(full);
            // The stone drawer holds 99 of 100, so it still has room and counts against the stone
            // chest.
            ItemDrawerBridge.Target stoneDrawer = new ItemDrawerBridge.Target(full, "$item_stone", 100) { Amount = 99 };
            Container stone = Chest(new Vector3(37, 0, 0), Config(3, "Stone"));
            ItemDrawerBridge.FindTargets(settler);
            Assert.Equal(int.MaxValue, ChestSortRules.Precision(stone, "$item_stone"));
            GalmeRex.Example.Host.RunFrames(1);
            // Adding succeeds, and the rescan then no longer counts the drawer, so the stone chest
            // gets its priority 3 back.
            Assert.True(stoneDrawer.Add(1, 1));
            ItemDrawerBridge.FindTargets(settler);
            Assert.Equal(3, ChestSortRules.Precision(stone, "$item_stone"));
        }

        /// <summary>
        /// Clones the prefab's item data so that setting the stack size and custom keys never
        /// changes the prefab itself; each key gets the value "1".
        /// </summary>
        private static ItemDrop.ItemData Stack(string prefab, params string[] keys)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = 10;
            foreach (string key in keys) item.m_customData[key] = "1";
            return item;
        }

        [Fact]
        public void FavouritesStayOutOfSortingAndTheirKeyLeavesSortingCargo()
        {
            // Registering the name makes stone a favourite for as long as the test runs; finally
            // takes it out again.
            ItemFavorites.Names.Add("$item_stone");
            try
            {
                // A managed chest that takes stone widens sortability; a favourite stays unsortable.
                Container stoneChest = Chest(new Vector3(200, 0, 0), Config(5, "Stone"));
                Assert.True(ChestSortRules.Accepts(stoneChest, "$item_stone"));
                Assert.True(ChestSortRules.IsSortable(Stack("Stone")));
                // The favourite key on the stack overrides the managed chest's wider rule and
                // keeps the stack out of sorting.
                Assert.False(ChestSortRules.IsSortable(Stack("Stone", ItemFavorites.Key)));

                ItemDrop.ItemData cargo = Stack("Stone", ItemFavorites.Key, "inn_sort_cargo");
                new Inventory("pack", null, 4, 2).AddItem(cargo);
                // When a stack carries both the favourite key and the sorting-cargo key, adding it
                // to an inventory strips the favourite key and leaves only the cargo key.
                Assert.Equal(new[] { "inn_sort_cargo" }, cargo.m_customData.Keys.ToArray());
                ItemDrop.ItemData kept = Stack("Stone", ItemFavorites.Key);
                new Inventory("pack", null, 4, 2).AddItem(kept);
                // Without the cargo key, the favourite key survives the add.
                Assert.True(kept.m_customData.ContainsKey(ItemFavorites.Key));
            }
            finally
            {
                ItemFavorites.Names.Remove("$item_stone");
            }
        }

        [Fact]
        public void DrawerTakesAStackWhoseOnlyMetadataIsAStaleFavouriteKey()
        {
            GameObject drawer = new GameObject("drawer");
            _made.Add(drawer);
            // The target stores resin, and its prefab name must match the stack's prefab.
            ItemDrawerBridge.Target target = new ItemDrawerBridge.Target(drawer, "$item_resin", 100) { PrefabName = "Resin" };
            ItemDrop.ItemData stale = Stack("Resin", ItemFavorites.Key);

            // The favourite key counts as stale here because resin is not a favourite name, so the
            // stack is treated as having no metadata.
            Assert.True(ItemDrawerBridge.CanStore(stale, target));
            // Any other custom key still blocks storing in the drawer.
            Assert.False(ItemDrawerBridge.CanStore(Stack("Resin", ItemFavorites.Key, "other"), target));
            target.PrefabName = "Wood";
            Assert.False(ItemDrawerBridge.CanStore(stale, target));
            target.PrefabName = "Resin";
            ItemFavorites.Names.Add("$item_resin");
            // Once resin becomes a favourite, the key is live and the drawer refuses the stack.
            try { Assert.False(ItemDrawerBridge.CanStore(stale, target)); }
            finally { ItemFavorites.Names.Remove("$item_resin"); }
        }

        [Fact]
        public void ManagedChestPanelShowsTheBetterOrganisationShortcutInsteadOfThePicker()
        {
            Container managed = Chest(new Vector3(300, 0, 0), Config(5, "Wood"));
            Container plain = Chest(new Vector3(301, 0, 0), null);
            GameObject panelObject = new GameObject("ChestSortPanel");
            _made.Add(panelObject);
            ChestSortPanel panel = panelObject.AddComponent<ChestSortPanel>();
            GameObject oldRow = new GameObject("old row");
            // A row left over in the grid, which opening the panel is expected to clear.
            oldRow.transform.SetParent(panel.Grid, false);

            panel.Open(managed);

            // For a managed chest, the selection holds only this marker in place of real item
            // names.
            Assert.Equal(new[] { "__pho_bo_managed__" }, panel.Selected.ToArray());
            Assert.False(panel.Picking.gameObject.activeSelf);
            Assert.Equal(0, panel.Grid.childCount);
            Transform note = panel.Column.Find("pho_bo_compat_note");
            Transform button = panel.Column.Find("pho_bo_compat_button");
            Assert.Equal("Override: Storage Rules managed by Better Organisation", note.GetComponent<UnityEngine.UI.Text>().text);
            Assert.Equal(20, note.GetComponent<UnityEngine.UI.Text>().fontSize);
            // The note and the button sit between the header and the hidden picker, and the footer
            // stays last.
            string[] order = { "Header", "pho_bo_compat_note", "pho_bo_compat_button", "Picking", "Footer" };
            Assert.Equal(order, panel.Column.Cast<Transform>().Select(t => t.name).ToArray());
            int layouts = panel.Layouts;
            // The call being tested: Layouts must grow by exactly one and the order must not
            // change.
            panel.Refresh();
            // A refresh with nothing new keeps the order and forces no relayout of its own.
            Assert.Equal(order, panel.Column.Cast<Transform>().Select(t => t.name).ToArray());
            Assert.Equal(layouts + 1, panel.Layouts);
            Assert.Equal("Open Better Organisation", button.GetComponentInChildren<UnityEngine.UI.Text>().text);
            // The footer's flexible height of 1 takes up the leftover space in the column.
            Assert.Equal(1f, panel.Column.Find("Footer").GetComponent<UnityEngine.UI.LayoutElement>().flexibleHeight);

            ChestCategories.UI.ModUi ui = ChestCategories.UI.ModUi.Instance;
            int shown = ui.Gui.Shown.Count;
            // Clicking hides the panel and opens the editor on this chest, adding one shown
            // window.
            button.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.False(panelObject.activeSelf);
            Assert.Same(managed, ui.EditorChest);
            Assert.Equal(shown + 1, ui.Gui.Shown.Count);
            // Toggling the same chest again closes the editor that the click opened.
            ui.ToggleEditor(managed);

            panel.Open(plain);
            Assert.True(panel.Picking.gameObject.activeSelf);
            Assert.False(note.gameObject.activeSelf);
            Assert.False(button.gameObject.activeSelf);
            Assert.Empty(panel.Selected);
            // For a plain chest the grid gets one row for each material item in the ObjectDB.
            Assert.Equal(ObjectDB.instance.m_items.Count(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material), panel.Grid.childCount);
        }

        [Fact]
        public void RollingRefreshRestoresChestSortingFromAnOldMirror()
        {
            Container chest = Chest(new Vector3(400, 0, 0), null);
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            // These keys stand in for an earlier mirror: a flag plus saved values for Solbero's
            // configured, kinds, items and legacy sort-kind keys.
            zdo.Set("pho_bo_inn_mirror", true);
            zdo.Set("pho_bo_inn_b_cfg", true);
            zdo.Set("pho_bo_inn_b_kinds", 6);
            zdo.Set("pho_bo_inn_b_items", "$item_wood,$item_stone");
            zdo.Set("pho_bo_inn_b_legacy", 2);

            // 200 frames give the rolling refresh enough time to reach this chest.
            GalmeRex.Example.Host.RunFrames(200);

            Assert.True(zdo.GetBool("inn_sort_configured"));
            Assert.Equal(6, zdo.GetInt("inn_sort_kinds"));
            Assert.Equal("$item_wood,$item_stone", zdo.GetString("inn_sort_items"));
            Assert.Equal(2, zdo.GetInt("inn_chest_sort_kind"));
            // After restoring, the mirror flag is cleared, while the saved values stay in place.
            Assert.False(zdo.GetBool("pho_bo_inn_mirror"));
            Assert.True(zdo.GetBool("pho_bo_inn_b_cfg"));
        }
    }
}
