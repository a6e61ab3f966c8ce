// Stand-in for Solbero's FarmMarker field circle and settlement membership.
using UnityEngine;

namespace Solbero
{
    public partial class FarmMarker
    {
        /// <summary>A marker belongs to a settlement whose home lies within this range (XZ).</summary>
        public const float SettlementRange = 80f;
        public float _radius = 10f;
        /// <summary>The player whose settlement placed the marker.</summary>
        public long _ownerId;

        public Vector3 Position { get { return transform.position; } }
        /// <summary>How far from the marker the field reaches (metres).</summary>
        public float Radius { get { return _radius; } set { _radius = value; } }

        public bool BelongsTo(Vector3 home, long ownerId)
        {
            return ownerId == _ownerId && Utils.DistanceXZ(home, Position) <= SettlementRange;
        }
    }
}
