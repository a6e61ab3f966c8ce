// Stand-in for Solbero's SettlerNeeds: settles a settler's day and rebuilds its morale reasons.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerNeeds
    {
        public SettlerController _settler;

        /// <summary>Rebuilds the morale reasons from what the settler lacked on that day.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Settle(bool fed, int day, bool rested, bool housed)
        {
            ZDO zdo = _settler._nview != null ? _settler._nview.GetZDO() : null;
            if (zdo == null) return;
            List<string> reasons = new List<string>();
            if (!fed) reasons.Add("Hungry");
            if (!rested) reasons.Add("Tired");
            if (!housed) reasons.Add("No bed");
            zdo.Set("inn_morale_reasons", string.Join("|", reasons));
        }
    }
}
