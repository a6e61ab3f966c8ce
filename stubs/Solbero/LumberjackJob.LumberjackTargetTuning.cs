// Stand-in for Solbero's lumberjack target choice: felled timber first, else the nearest standing tree.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class LumberjackJob
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindTree(SettlerController settler, int maxSize)
        {
            if (settler.TryFindChopTarget(settler.Anchors(), maxSize, out _tree)) _treeLastSeenAt = _tree.Center;
        }

        /// <summary>Whether the job still holds a valid target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HoldingUsableTree()
        {
            return _tree != null && _tree.IsValid();
        }
    }
}
