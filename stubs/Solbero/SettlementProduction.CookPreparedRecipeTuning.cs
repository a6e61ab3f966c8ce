// Stand-in for Solbero's SettlementProduction: the stock target the settlement keeps for each item.
using System.Collections.Generic;

namespace Solbero
{
    public partial class SettlementProduction
    {
        /// <summary>Target count per item shared name, as the players set it.</summary>
        public static readonly Dictionary<string, int> Targets = new Dictionary<string, int>();

        public static int TargetFor(SettlerController settler, string sharedName)
        {
            return sharedName != null && Targets.TryGetValue(sharedName, out int target) ? target : 0;
        }
    }
}
