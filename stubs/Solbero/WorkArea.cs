// Stand-in for Solbero's work-area rules (Solbero.WorkArea).
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public static partial class WorkArea
    {
        /// <summary>Inside some allowed anchor circle (XZ) and inside no forbidden one.</summary>
        public static bool Contains(Vector3 point, List<WorkAnchor> anchors)
        {
            bool inside = false;
            foreach (WorkAnchor a in anchors)
            {
                bool within = Utils.DistanceXZ(point, a.Position) <= a.Radius;
                if (within && a.Forbidden) return false;
                inside |= within;
            }
            return inside;
        }
    }
}
