// Stand-in for Solbero's SettlerAI: the route it still plans to walk.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>Adds the points still to walk (the recovery route's remaining points, else the
        /// path) to the list, with the target they lead to; planned is false when there are none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectPlannedPath(List<Vector3> path, out Vector3 target, out bool planned)
        {
            target = _requestedTarget;
            if (_recoveryRoute != null)
                for (int i = _recoveryRoute.Index; i < _recoveryRoute.Points.Count; i++) path.Add(_recoveryRoute.Points[i]);
            else
                path.AddRange(m_path);
            planned = path.Count > 0;
        }
    }
}
