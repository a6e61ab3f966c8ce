// Stand-in for Solbero's Frithstone: the settlement stone whose area it covers, its founder and
// the players it lets manage the settlement.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class Frithstone
    {
        /// <summary>Radius of the settlement around the stone (flat).</summary>
        public float Radius { get; set; } = 32f;
        /// <summary>The founder's player id.</summary>
        public long OwnerId { get; set; }
        /// <summary>Players besides the founder who may manage the settlement.</summary>
        public readonly List<long> Access = new List<long>();

        /// <summary>True when the point lies within Radius plus margin of the stone (flat).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CoversPoint(Vector3 point, float margin)
        {
            return Utils.DistanceXZ(transform.position, point) <= Radius + margin;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanManage(long playerId)
        {
            return playerId != 0L && (playerId == OwnerId || Access.Contains(playerId));
        }
    }
}
