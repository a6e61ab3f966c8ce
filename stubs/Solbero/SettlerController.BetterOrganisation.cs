// Stand-in for the settlement a settler belongs to: its home point and scan radius.
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The settlement's centre: the settler's home (HomePosition under its other name).</summary>
        public Vector3 Home { get { return HomePosition; } set { HomePosition = value; } }

        /// <summary>How far from Home the settlement's storage is scanned.</summary>
        public float SettlementScanRadius { get; set; } = 30f;
    }
}
