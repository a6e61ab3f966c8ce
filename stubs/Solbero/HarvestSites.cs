// Stand-in for Solbero's record of a lumberjack's felling sites: squares around the points where its trees fell.
using System.Collections.Generic;
using UnityEngine;

namespace Solbero.Jobs
{
    public class HarvestSites
    {
        /// <summary>Half the side of each site square, in metres.</summary>
        public const float HalfSize = 6f;
        private readonly List<Vector3> _sites = new List<Vector3>();

        public void Mark(Vector3 point) { _sites.Add(point); }

        public bool Covers(Vector3 point)
        {
            foreach (Vector3 s in _sites)
                if (Mathf.Abs(point.x - s.x) <= HalfSize && Mathf.Abs(point.z - s.z) <= HalfSize) return true;
            return false;
        }
    }
}
