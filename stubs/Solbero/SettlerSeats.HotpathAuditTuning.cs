// Stand-in for Solbero's SettlerSeats: waiting at a chair, which HotpathAuditTuning times.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerSeats
    {
        /// <summary>Stops at the chair and waits there to sit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WaitAtSeat(Chair chair)
        {
            _settler._moveTarget = null;
            _waitingSitting = chair != null;
        }
    }
}
