// Stand-in for Solbero's SettlementStock: how many of an item the settlement's storage holds.
using UnityEngine;

namespace Solbero
{
    public partial class SettlementStock
    {
        /// <summary>Sums the item over every container inside the settler's settlement.</summary>
        public static int Count(SettlerController settler, string sharedName)
        {
            int total = 0;
            foreach (Container chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (chest.GetInventory() != null && settler.InSettlementArea(chest.transform.position)) total += chest.GetInventory().CountItems(sharedName);
            return total;
        }
    }
}
