// Stand-in for Solbero's Ownership: Solbero takes an object's ZDO ownership right before it
// writes to that object.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public static class Ownership
    {
        /// <summary>Claims the view's ZDO for this peer; true when this peer owns it afterwards.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Take(ZNetView view)
        {
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            return view.IsOwner();
        }
    }
}
