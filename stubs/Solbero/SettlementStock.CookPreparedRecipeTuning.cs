// Stand-in for Solbero's SettlementStock: how many of an item the settlement's storage holds, counted once per frame.
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public partial class SettlementStock
    {
        private static readonly Dictionary<string, KeyValuePair<int, int>> Counted = new Dictionary<string, KeyValuePair<int, int>>();

        /// <summary>Sums the item over every container inside the settler's settlement; reused within a frame.</summary>
        public static int Count(SettlerController settler, string sharedName)
        {
            string key = settler.GetInstanceID() + "|" + sharedName;
            if (Counted.TryGetValue(key, out KeyValuePair<int, int> hit) && hit.Key == Time.frameCount) return hit.Value;
            int total = 0;
            foreach (Container chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (chest.GetInventory() != null && settler.InSettlementArea(chest.transform.position)) total += chest.GetInventory().CountItems(sharedName);
            Counted[key] = new KeyValuePair<int, int>(Time.frameCount, total);
            return total;
        }

    }
}
