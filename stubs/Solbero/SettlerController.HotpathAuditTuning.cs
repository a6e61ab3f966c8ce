// Stand-in for Solbero's SettlerController: the job step, target searches and idle return that
// HotpathAuditTuning times.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Runs one step of the given job for this settler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunJob(Action<SettlerController> step)
        {
            step(this);
        }

        /// <summary>A standing post around the storage from which it can be reached.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindStoragePost(GameObject storage, out Vector3 post)
        {
            return SearchStoragePost(storage, out post);
        }

        /// <summary>Felled timber in the work area first, else the nearest standing tree.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindChopTarget(List<WorkAnchor> anchors, int maxSize, out ChopTarget tree)
        {
            int tier = 0;
            float distanceSqr = 0f;
            tree = NearestFelled(anchors, maxSize) ?? NearestStanding(anchors, maxSize, ref tier, ref distanceSqr);
            return tree != null;
        }

        /// <summary>The nearest rock in the work area.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindMineTarget(List<WorkAnchor> anchors, out MineRock5 rock)
        {
            rock = null;
            float best = float.MaxValue;
            foreach (MineRock5 candidate in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
            {
                float distance = Utils.DistanceXZ(candidate.transform.position, transform.position);
                if (distance < best && WorkArea.Contains(candidate.transform.position, anchors)) { rock = candidate; best = distance; }
            }
            return rock != null;
        }

        /// <summary>With nowhere to walk and away from home, sets off home.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ReturnHomeIfIdle()
        {
            if (_moveTarget != null || Utils.DistanceXZ(transform.position, HomePosition) <= 2f) return false;
            _moveTarget = HomePosition;
            return true;
        }
    }
}
