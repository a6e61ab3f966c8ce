// Stand-in for Solbero's settlement storage: whether a chest holds enough of an item, which
// HotpathAuditTuning times.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public static partial class SettlementStorage
    {
        /// <summary>The chest holds at least count of the item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasSupply(Container storage, string itemName, int count)
        {
            return storage != null && storage.GetInventory().CountItems(itemName) >= count;
        }
    }
}
