// Stand-in for Solbero's settler controller: finding and sweeping up loose items (the drop
// searches, drops set aside, the collection area) that CaretakerLooseDropTuning binds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Loose items that belong to the lumberjack and to the miner.</summary>
        public static HashSet<string> WoodNames = new HashSet<string> { "$item_wood", "$item_finewood", "$item_roundlog", "$item_elderbark", "$item_yggdrasilwood" };
        public static HashSet<string> OreNames = new HashSet<string> { "$item_copperore", "$item_tinore", "$item_ironscrap", "$item_silverore", "$item_blackmetalscrap", "$item_copperscrap" };

        /// <summary>How far drop searches reach, and the eager pickup sweep.</summary>
        public const float DropSearchRadius = 40f;
        public const float SweepRadius = 4f;

        /// <summary>When the periodic drop scan is next due; ForceDropScan makes it due now.</summary>
        public float _nextDropScan;
        /// <summary>Drops (GameObject instance id) this settler leaves alone until the given time.</summary>
        private readonly Dictionary<int, float> _setAsideUntil = new Dictionary<int, float>();

        public void ForceDropScan() { _nextDropScan = 0f; }

        public void SetAside(int instanceId, float seconds) { _setAsideUntil[instanceId] = Time.time + seconds; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float DistanceTo3D(Vector3 point) { return Vector3.Distance(transform.position, point); }

        /// <summary>Loose items here are the caretakers' to collect: the settlement area.</summary>
        public bool InSettlementCollectionArea(Vector3 point) { return InSettlementArea(point); }

        /// <summary>The nearest loose item in the collection area.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop FindNearestCaretakerDrop()
        {
            _nextDropScan = Time.time + 1f;
            // The caretaker's periodic scan reads the shared scene cache (at most 0.5 s old).
            return NearestLoose(d => InSettlementCollectionArea(d.transform.position), SceneObjectCache.Get<ItemDrop>(0.5f));
        }

        /// <summary>The nearest loose wood.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop FindNearestWoodDrop() { return NearestLoose(d => WoodNames.Contains(d.m_itemData.m_shared.m_name)); }

        /// <summary>The nearest loose item the filter accepts; the collection area is left to
        /// the caretakers unless includeCollectionArea.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop FindNearestDropWhere(Func<ItemDrop, bool> filter, bool includeCollectionArea)
        {
            return NearestLoose(d => filter(d) && (includeCollectionArea || !InSettlementCollectionArea(d.transform.position)));
        }

        /// <summary>Eager sweep: picks up every loose item within SweepRadius the filter accepts.
        /// Returns how many were picked up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CollectNearbyWhere(Func<ItemDrop, bool> filter)
        {
            int picked = 0;
            foreach (ItemDrop drop in LooseDrops().Where(d => Vector3.Distance(d.transform.position, transform.position) <= SweepRadius).ToList())
                if (filter(drop) && TryPickup(drop, true)) picked++;
            return picked;
        }

        /// <summary>The nearest loose item within DropSearchRadius that is not set aside and that
        /// the filter accepts.</summary>
        public ItemDrop NearestLoose(Func<ItemDrop, bool> filter, IEnumerable<ItemDrop> source = null)
        {
            return (source ?? LooseDrops())
                .Where(d => d != null && d.m_itemData != null && Vector3.Distance(d.transform.position, transform.position) <= DropSearchRadius && !IsSetAside(d) && filter(d))
                .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();
        }

        /// <summary>Picks the drop up once it can be reached (2.5 m), else walks to it. False when
        /// there is no drop.</summary>
        public bool PickUpOrApproach(ItemDrop drop)
        {
            if (drop == null) return false;
            if (CanInteractWith(drop.gameObject, 2.5f)) return TryPickup(drop, false);
            GoToChecked(drop.transform.position, 1f, true);
            return true;
        }

        private static IEnumerable<ItemDrop> LooseDrops()
        {
            return FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData != null);
        }

        private bool IsSetAside(ItemDrop drop)
        {
            return _setAsideUntil.TryGetValue(drop.gameObject.GetInstanceID(), out float until) && Time.time < until;
        }
    }
}
