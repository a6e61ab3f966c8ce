// Stand-in for Solbero's lumberjack target choice: felled timber first, else the nearest standing tree.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class LumberjackJob
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindTree(SettlerController settler, int maxSize)
        {
            var anchors = settler.Anchors();
            int tier = 0;
            float distanceSqr = 0f;
            _tree = settler.NearestFelled(anchors, maxSize) ?? settler.NearestStanding(anchors, maxSize, ref tier, ref distanceSqr);
            if (_tree != null) _treeLastSeenAt = _tree.Center;
        }

        /// <summary>Whether the job still holds a valid target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HoldingUsableTree()
        {
            return _tree != null && _tree.IsValid();
        }
    }
}
