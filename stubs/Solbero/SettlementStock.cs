// Stand-in for Solbero's settlement stock: a census of the items in the chests a settler's
// settlement manages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Solbero
{
    public static partial class SettlementStock
    {
        /// <summary>Takes stock: item counts over the settlement's managed chests.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<string, int> Take(SettlerController settler)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Container chest in settler.NearbyChests())
            {
                if (!Jobs.SettlementStorage.IsManaged(settler, chest)) continue;
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                {
                    counts.TryGetValue(item.m_shared.m_name, out int n);
                    counts[item.m_shared.m_name] = n + item.m_stack;
                }
            }
            return counts;
        }
    }
}
