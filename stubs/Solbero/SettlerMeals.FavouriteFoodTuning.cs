// Stand-in for Solbero's SettlerMeals: a settler's meals — which food to fetch, which carried food to eat, starting to eat.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerMeals
    {
        public SettlerController _settler;

        /// <summary>Scores the food in the storage (and the pack if asked): the lowest FoodValue wins.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop.ItemData FindFoodSource(bool includeCarried, Container storage, out Container source, out float value)
        {
            source = null;
            value = float.MaxValue;
            ItemDrop.ItemData best = null;
            List<KeyValuePair<Container, ItemDrop.ItemData>> candidates = new List<KeyValuePair<Container, ItemDrop.ItemData>>();
            if (storage != null) candidates.AddRange(storage.GetInventory().GetAllItems().Select(i => new KeyValuePair<Container, ItemDrop.ItemData>(storage, i)));
            if (includeCarried) candidates.AddRange(_settler._inv.GetAllItems().Select(i => new KeyValuePair<Container, ItemDrop.ItemData>(null, i)));
            foreach (KeyValuePair<Container, ItemDrop.ItemData> c in candidates)
            {
                if (c.Value.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                float v = FoodValue(c.Value);
                if (v < value) { value = v; best = c.Value; source = c.Key; }
            }
            return best;
        }

        /// <summary>How far the food falls short of a full meal: lower is better.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float FoodValue(ItemDrop.ItemData item)
        {
            return Mathf.Max(0f, 100f - item.m_shared.m_food);
        }

        /// <summary>The first nutritious food in the pack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop.ItemData FindCarriedFood()
        {
            return _settler._inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && i.m_shared.m_food > 0f);
        }

        /// <summary>Eats one of the food from the pack and records the meal on the settler's ZDO.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartEating(int mealKind, int day, ItemDrop.ItemData food, bool seated)
        {
            if (food == null || !_settler._inv.ContainsItem(food)) return false;
            _settler._inv.RemoveItem(food, 1);
            ZDO zdo = _settler._nview != null ? _settler._nview.GetZDO() : null;
            if (zdo != null)
            {
                zdo.Set("inn_meal_kind", mealKind);
                zdo.Set("inn_last_food", food.m_shared.m_name);
                zdo.Set("inn_meal_end", (long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 60000L);
            }
            return true;
        }
    }
}
