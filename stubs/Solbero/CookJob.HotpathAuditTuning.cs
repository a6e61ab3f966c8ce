// Stand-in for Solbero's cook job: its survey of storage and stations, which HotpathAuditTuning times.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class CookJob
    {
        /// <summary>The settler's storage, and raw food in it that a station can cook (null if none).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop Survey(SettlerController settler, out Container chest)
        {
            chest = settler.ResolveStorage();
            return PickSomethingToCook(settler, chest, out CookingStation station, out bool blocked);
        }
    }
}
