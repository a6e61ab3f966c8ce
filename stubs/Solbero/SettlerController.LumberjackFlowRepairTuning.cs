// Stand-in for Solbero's SettlerController drop handling: body, home, Collectable, pickup and the scan/hold requests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Drops within this radius of home belong to the settlement's collection area.</summary>
        public const float CollectionRadius = 30f;
        public readonly HashSet<ItemDrop> _dropBlacklist = new HashSet<ItemDrop>();
        /// <summary>When the next drop / chop-target scan is due.</summary>
        public float _nextChopScan = float.MaxValue;

        /// <summary>Whether the settler may take the drop: not blacklisted and, unless it is the
        /// settler's own work, outside the settlement's collection area.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Collectable(ItemDrop drop, bool ownWork)
        {
            if (drop == null || _dropBlacklist.Contains(drop)) return false;
            return ownWork || Utils.DistanceXZ(drop.transform.position, HomePosition) > CollectionRadius;
        }

        /// <summary>Moves the drop's item into the settler's inventory and removes the drop.</summary>
        public void PickUp(ItemDrop drop)
        {
            _inv.AddItem(drop.m_itemData);
            Object.Destroy(drop.gameObject);
        }

        public void ForceChopScan() { _nextChopScan = 0f; }
        public void BlacklistDrop(ItemDrop drop) { _dropBlacklist.Add(drop); }
    }
}
