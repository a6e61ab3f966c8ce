/*
 * Provides CaretakerKit, the shared builder for caretaker tests, and checks how many tidying scans
 * a caretaker survey runs. Settlers and chests are placed relative to a fixed Origin. Item builds
 * Material stacks with a stack size of 50, and Destroy tears down the whole GameObject of each
 * component it is given. The test counts TidyingScans across calls to Survey and ConsiderTidying
 * on one job.
 */
using System;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>Settlers and chests for the caretaker tests, placed far from other tests' objects.</summary>
    internal static class CaretakerKit
    {
        /// <summary>
        /// A far-off point, so that objects built here stay clear of those built by other tests.
        /// </summary>
        internal static readonly Vector3 Origin = new Vector3(900f, 0f, 900f);

        internal static SettlerController Settler(Vector3 offset = default(Vector3), SettlerRole role = SettlerRole.Caretaker)
        {
            GameObject go = new GameObject("Caretaker");
            go.transform.position = Origin + offset;
            go.AddComponent<ZNetView>();
            go.AddComponent<SettlerAI>();
            SettlerController settler = go.AddComponent<SettlerController>();
            settler.CurrentRole = role;
            return settler;
        }

        /// <summary>
        /// With no item name the chest is left empty, whatever the count.
        /// </summary>
        internal static Container Chest(Vector3 offset, string item = null, int count = 0)
        {
            GameObject go = new GameObject("piece_chest");
            go.transform.position = Origin + offset;
            go.AddComponent<ZNetView>();
            Container chest = go.AddComponent<Container>();
            if (item != null) chest.GetInventory().AddItem(Item(item, count));
            return chest;
        }

        /// <summary>
        /// With sortCargo set, the item carries an "inn_sort_cargo" custom data entry of "1".
        /// </summary>
        internal static ItemDrop.ItemData Item(string name, int count, bool sortCargo = false)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = count };
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            item.m_shared.m_maxStackSize = 50;
            if (sortCargo) item.m_customData["inn_sort_cargo"] = "1";
            return item;
        }

        /// <summary>
        /// Null entries are skipped. Passing a Transform removes a bare GameObject that has no
        /// other component.
        /// </summary>
        internal static void Destroy(params Component[] parts)
        {
            foreach (Component c in parts) if (c != null) UnityEngine.Object.Destroy(c.gameObject);
        }
    }

    [Collection("Host")]
    public class CaretakerSurveyHotpathTuningTests
    {
        [Fact]
        public void SurveyRunsOnlyItsFirstTidyingScan()
        {
            SettlerController settler = CaretakerKit.Settler();
            try
            {
                CaretakerJob job = new CaretakerJob();
                Assert.False(job.Survey(settler));
                Assert.Equal(1, job.TidyingScans); // stock: 2
                job.ConsiderTidying(settler);
                Assert.False(job.Survey(settler));
                // ConsiderTidying adds one scan and the second Survey one more: 1 + 1 + 1 = 3, so
                // each Survey call runs a single scan.
                Assert.Equal(3, job.TidyingScans);
            }
            finally { CaretakerKit.Destroy(settler); }
        }
    }
}
