// Stand-in for Solbero's SettlementProduction: whether the settlement still wants more of an item.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlementProduction
    {
        /// <summary>False once the settlement's stock reaches the item's target; items without a
        /// target (hasTarget false) are always wanted.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool WantsMore(SettlerController settler, string sharedName, out bool hasTarget)
        {
            int target = TargetFor(settler, sharedName);
            hasTarget = target > 0;
            return !hasTarget || SettlementStock.Count(settler, sharedName) < target;
        }
    }
}
