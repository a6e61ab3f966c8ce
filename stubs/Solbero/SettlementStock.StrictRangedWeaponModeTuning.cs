// Stand-in for Solbero's settlement stock census: what the settlement holds, counted again
// after Invalidate marks it stale.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public static partial class SettlementStock
    {
        /// <summary>Raised by each Invalidate; a census older than this is counted again.</summary>
        public static int Revision { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Invalidate(SettlerController settler)
        {
            Revision++;
            Counted.Clear();
        }
    }
}
