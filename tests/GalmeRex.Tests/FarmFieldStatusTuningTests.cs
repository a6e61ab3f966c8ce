/*
 * Tests the farm field panel's status line. Two crop families are registered in the shared
 * `CropCatalog` and a format string is added to localization. A field marker and saplings and
 * pickables are placed around it, and the marker is set to carrot. The test opens the panel on the
 * marker and checks `Describe()`. Only the selected family and pickables in the field radius
 * count, whatever their height, and stale wild renewables are reported separately. Without a
 * translation, the raw key is shown. `finally` closes the panel and removes the words, crops and
 * objects it added.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmFieldStatusTuningTests
    {
        /// <summary>
        /// Far from the other tests' positions, so no stray plant or pickable falls inside this
        /// field.
        /// </summary>
        private static readonly Vector3 Farm = new Vector3(5000, 0, -5000);

        private static GameObject Put(string name, float x, float y, float z, params System.Type[] components)
        {
            GameObject go = new GameObject(name, components);
            go.transform.position = Farm + new Vector3(x, y, z);
            return go;
        }

        [Fact]
        public void StatusCountsOnlyTheSelectedCropFamilyAndReportsStaleWildRenewables()
        {
            // Each kind pairs a seedling prefab name with its ripe pickable forms.
            CropKind carrot = new CropKind { SeedlingPrefabName = "sapling_statcarrot", RipeForms = { "Pickable_StatCarrot" } };
            CropKind turnip = new CropKind { SeedlingPrefabName = "sapling_statturnip", RipeForms = { "Pickable_StatTurnip" } };
            CropCatalog.Crops.AddRange(new[] { carrot, turnip });
            // Two placeholders: the planted count and the ready count.
            Localization.instance.AddWord("inn_field_state", "Planted {0}, ready {1}");
            GameObject marker = Put("farm_marker", 0, 0, 0, typeof(ZNetView), typeof(FarmMarker));
            GameObject[] scene =
            {
                Put("sapling_statcarrot(Clone)", 3, 0, 0, typeof(Plant), typeof(ZNetView)),
                Put("sapling_statturnip", 0, 0, 3, typeof(Plant), typeof(ZNetView)), // another crop: stock counts it
                Put("Pickable_StatCarrot", 4, 0, 0, typeof(Pickable)),
                Put("Pickable_StatCarrot", 5, 50, 0, typeof(Pickable)), // height does not matter
                Put("Pickable_StatRaspberry", 2, 0, 2, typeof(Pickable)),
                Put("Pickable_StatCarrot", 20, 0, 0, typeof(Pickable)), // outside the field
            };
            // Marks the carrot at x = 4 as picked.
            scene[3].GetComponent<Pickable>().SetPicked(true);
            // Gives the raised carrot a respawn time of 300 minutes.
            scene[4].GetComponent<Pickable>().m_respawnTimeMinutes = 300f;
            // Chooses carrot by its seedling name, so turnip entries are left out of the counts.
            marker.GetComponent<FarmMarker>().RPC_SetCrop(0L, 0L, "sapling_statcarrot");
            // Opens the panel for this marker and sets `FarmFieldPanel.Shown`; the second `Toggle`
            // in `finally` closes it.
            FarmFieldPanel.Toggle(marker.GetComponent<FarmMarker>());
            try
            {
                // Stock: every plant and every pickable ready in the radius, "Planted 2, ready 2".
                Assert.Equal("Planted 3, ready 1  [stale: 1]", FarmFieldPanel.Shown.Describe());
                // Without the translation, `Describe()` returns the key itself.
                Localization.instance.m_translations.Remove("inn_field_state");
                Assert.Equal("$inn_field_state", FarmFieldPanel.Shown.Describe()); // untranslated: the stock text
            }
            finally
            {
                FarmFieldPanel.Toggle(marker.GetComponent<FarmMarker>());
                Localization.instance.m_translations.Remove("inn_field_state");
                // Removed by reference, so only the two kinds added here leave the shared catalog.
                CropCatalog.Crops.RemoveAll(c => c == carrot || c == turnip);
                foreach (GameObject go in scene) Object.Destroy(go);
                Object.Destroy(marker);
            }
        }
    }
}
