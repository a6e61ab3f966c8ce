// Stand-in for Solbero's SettlerSeats: walking to a chair to rest.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerSeats
    {
        /// <summary>Walks (or runs, when allowed) to the chair.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WalkToSeat(Chair chair)
        {
            Vector3 at = chair.transform.position;
            _settler._running = _settler.AllowCivilRun(false, at) && !_settler.ShouldForceWalk;
            _settler._moveTarget = at;
        }
    }
}
