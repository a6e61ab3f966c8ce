// Stand-in for Solbero's lumberjack job: its target, felling sites, loose drop, Chop and GatherLoose.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class LumberjackJob
    {
        public HarvestSites _sites = new HarvestSites();
        public ChopTarget _tree;
        /// <summary>Where the target tree stood when last seen.</summary>
        public Vector3 _treeLastSeenAt;
        /// <summary>Where the last swing aimed.</summary>
        public Vector3 _aim;

        /// <summary>Swings the axe at the target, aimed at its closest point to the settler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Chop(SettlerController settler, ItemDrop.ItemData axe)
        {
            if (_tree == null || !_tree.IsValid()) return;
            _treeLastSeenAt = _tree.Center;
            _aim = _tree.ClosestPoint(settler.transform.position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveUpOnTree(SettlerController settler)
        {
            _tree = null;
        }
    }
}
