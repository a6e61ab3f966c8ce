// Stand-in for the settlement a settler belongs to: its home point and scan radius.
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The settlement's centre (its Frithstone); the settler's own place until set.</summary>
        public Vector3 Home { get; set; }

        /// <summary>How far from Home the settlement's storage is scanned.</summary>
        public float SettlementScanRadius { get; set; } = 30f;
    }
}
