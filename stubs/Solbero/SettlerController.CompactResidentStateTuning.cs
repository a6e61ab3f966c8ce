// Stand-in for Solbero's settler controller: the panel name and the owner's per-tick work.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The work only the settler's owner does each tick; other peers skip it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunOwnerTick()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        }
    }
}
