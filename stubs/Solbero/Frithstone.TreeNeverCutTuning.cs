// Stand-in for Solbero's Frithstone: the settlement stone, the area it covers and who may manage it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class Frithstone : MonoBehaviour
    {
        public static readonly List<Frithstone> Instances = new List<Frithstone>();

        /// <summary>Radius of the settlement around the stone (flat).</summary>
        public float Radius { get; set; } = 32f;
        /// <summary>The founder's player id.</summary>
        public long OwnerId { get; set; }

        private void Awake() { Instances.Add(this); }

        private void OnDestroy() { Instances.Remove(this); }

        /// <summary>True when the point lies within Radius plus margin of the stone (flat).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CoversPoint(Vector3 point, float margin)
        {
            return Utils.DistanceXZ(transform.position, point) <= Radius + margin;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanManage(long playerId)
        {
            return playerId != 0L && playerId == OwnerId;
        }
    }
}
