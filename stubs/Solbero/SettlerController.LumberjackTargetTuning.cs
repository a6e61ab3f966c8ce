// Stand-in for Solbero's SettlerController lumberjack target search: role, work area, Choppable and the nearest felled/standing timber.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        public readonly List<WorkAnchor> _workAnchors = new List<WorkAnchor>();

        /// <summary>The anchors of the settler's work area.</summary>
        public List<WorkAnchor> Anchors() { return new List<WorkAnchor>(_workAnchors); }

        /// <summary>Whether the object is live timber (a tree or a log) a lumberjack may chop.
        /// The size and tool-tier limits are not modelled by this stand-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Choppable(GameObject go, int maxSize, int toolTier)
        {
            return go != null && go.activeInHierarchy && (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null);
        }

        /// <summary>The nearest choppable standing tree in the work area with nothing built on
        /// it; writes its tier (not modelled: 0) and its squared distance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ChopTarget NearestStanding(List<WorkAnchor> anchors, int maxSize, ref int tier, ref float distanceSqr)
        {
            TreeBase best = null;
            float bestSqr = float.MaxValue;
            foreach (TreeBase tree in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            {
                Vector3 p = tree.transform.position;
                if (!WorkArea.Contains(p, anchors) || !Choppable(tree.gameObject, maxSize, 0) || ChopTarget.CarriesSomethingBuilt(tree)) continue;
                float sqr = (p - transform.position).sqrMagnitude;
                if (sqr < bestSqr) { best = tree; bestSqr = sqr; }
            }
            if (best == null) return null;
            tier = 0;
            distanceSqr = bestSqr;
            return new ChopTarget(best.gameObject);
        }

        /// <summary>The nearest choppable felled log in the work area.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ChopTarget NearestFelled(List<WorkAnchor> anchors, int maxSize)
        {
            TreeLog best = null;
            float bestSqr = float.MaxValue;
            foreach (TreeLog log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
            {
                Vector3 p = log.transform.position;
                if (!WorkArea.Contains(p, anchors) || !Choppable(log.gameObject, maxSize, 0)) continue;
                float sqr = (p - transform.position).sqrMagnitude;
                if (sqr < bestSqr) { best = log; bestSqr = sqr; }
            }
            return best != null ? new ChopTarget(best.gameObject) : null;
        }
    }
}
