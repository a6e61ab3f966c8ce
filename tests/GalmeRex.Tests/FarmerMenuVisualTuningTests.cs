/*
 * Checks the crop buttons that FarmFieldPanel.FillCrops builds: the label text, the icon child and
 * the label offset of each crop, and which seed-stage duplicates are dropped. Item registers item
 * prefabs in ObjectDB, and Seedling makes a piece with a name and an icon. Fill adds crops to the
 * catalog and reads the panel's private _crops list of button and seedling-name pairs by
 * reflection. Everything created is kept in the static Made list so CleanUp can take it out of
 * ObjectDB and destroy it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Solbero;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmerMenuVisualTuningTests
    {
        /// <summary>
        /// CleanUp empties this list at the end of each test, so each test destroys only its own
        /// objects.
        /// </summary>
        private static readonly List<Object> Made = new List<Object>();

        private static GameObject Item(string prefab, string name, Sprite icon)
        {
            GameObject go = new GameObject(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            // A null icon gives an empty icon array rather than a null array.
            drop.m_itemData.m_shared.m_icons = icon != null ? new[] { icon } : new Sprite[0];
            ObjectDB.instance.m_items.Add(go);
            Made.Add(go);
            return go;
        }

        private static GameObject Seedling(string pieceName, Sprite icon)
        {
            GameObject go = new GameObject("seedling");
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = pieceName;
            piece.m_icon = icon;
            Made.Add(go);
            return go;
        }

        private static List<KeyValuePair<Button, string>> Fill(params CropKind[] crops)
        {
            CropCatalog.Crops.AddRange(crops);
            GameObject panelGo = new GameObject("panel");
            Made.Add(panelGo);
            FarmFieldPanel panel = panelGo.AddComponent<FarmFieldPanel>();
            panel.FillCrops(null);
            // Each entry pairs a crop button with the seedling prefab name it selects.
            return (List<KeyValuePair<Button, string>>)AccessTools.Field(typeof(FarmFieldPanel), "_crops").GetValue(panel);
        }

        private static void CleanUp(params CropKind[] crops)
        {
            foreach (CropKind c in crops) CropCatalog.Crops.Remove(c);
            // Seedlings and the panel are not in m_items, so Remove finds nothing for them and
            // only destroys them.
            foreach (Object o in Made) { ObjectDB.instance.m_items.Remove(o as GameObject); Object.Destroy(o); }
            Made.Clear();
        }

        private static Text Label(KeyValuePair<Button, string> entry) { return entry.Key.GetComponentInChildren<Text>(); }

        private static Image Icon(KeyValuePair<Button, string> entry) { return entry.Key.transform.Find("inn_farm_crop_icon")?.GetComponent<Image>(); }

        [Fact]
        public void CropButtonShowsThePieceNameAndIconAndTheSeedStageDuplicateIsHidden()
        {
            Sprite pieceIcon = new Sprite();
            Item("Carrot", "$item_carrot", new Sprite());
            Item("CarrotSeeds", "$item_carrotseeds", new Sprite());
            // carrot drops both CarrotSeeds and Carrot and has a piece, while seedCarrot plants
            // Carrot and drops only CarrotSeeds, so seedCarrot is the seed stage that gets hidden.
            CropKind carrot = new CropKind { SeedlingPrefabName = "sapling_carrot", SeedName = "$item_carrotseeds", SeedPrefab = "CarrotSeeds", Seedling = Seedling("$piece_carrot", pieceIcon), DropPrefabs = { "CarrotSeeds", "Carrot" } };
            CropKind seedCarrot = new CropKind { SeedlingPrefabName = "sapling_seedcarrot", SeedName = "$item_carrot", SeedPrefab = "Carrot", DropPrefabs = { "CarrotSeeds" } };
            try
            {
                // seedCarrot is added first, yet only carrot's button is expected in the list.
                List<KeyValuePair<Button, string>> crops = Fill(seedCarrot, carrot);
                KeyValuePair<Button, string> entry = Assert.Single(crops);
                Assert.Equal("sapling_carrot", entry.Value);
                // The label is the seedling piece name and the icon is the piece icon, not either
                // item's icon.
                Assert.Equal("$piece_carrot", Label(entry).text);
                Assert.Same(pieceIcon, Icon(entry).sprite);
                // With an icon the label starts 32 px in, leaving room for the icon; the second
                // test expects 8 px when there is none.
                Assert.Equal(32f, Label(entry).rectTransform.offsetMin.x);
                Assert.DoesNotContain(Object.FindObjectsByType<Button>(FindObjectsSortMode.None), b => b.name == "crop_sapling_seedcarrot");
            }
            finally { CleanUp(carrot, seedCarrot); }
        }

        [Fact]
        public void LoneSeedStageKeepsItsButtonWithItsProductAndACropWithoutPieceOrProductShowsItsLabel()
        {
            Sprite seedsIcon = new Sprite();
            Item("OnionSeeds", "$item_onionseeds", seedsIcon);
            // seedOnion's piece has its own name and icon, yet the button is expected to show the
            // OnionSeeds item name and icon, the product it drops, because no grown onion crop is
            // in the catalog.
            CropKind seedOnion = new CropKind { SeedlingPrefabName = "sapling_seedonion", SeedName = "$item_onion", Seedling = Seedling("$piece_onionseeds", new Sprite()), DropPrefabs = { "OnionSeeds" } };
            // leek has no seedling and no drop prefabs, so only its Label is left to show.
            CropKind leek = new CropKind { SeedlingPrefabName = "sapling_leek", SeedName = "$item_leekseeds", Label = "$crop_leek" };
            try
            {
                List<KeyValuePair<Button, string>> crops = Fill(seedOnion, leek);
                Assert.Equal(new[] { "$item_onionseeds", "$crop_leek" }, crops.Select(e => Label(e).text));
                Assert.Same(seedsIcon, Icon(crops[0]).sprite);
                // No icon child is created when there is no icon to show.
                Assert.Null(Icon(crops[1]));
                Assert.Equal(8f, Label(crops[1]).rectTransform.offsetMin.x);
            }
            finally { CleanUp(seedOnion, leek); }
        }
    }
}
