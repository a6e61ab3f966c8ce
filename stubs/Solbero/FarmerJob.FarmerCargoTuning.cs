// Stand-in for Solbero's FarmerJob harvest/haul loop (Tick, Harvest, Haul and their state),
// which FarmerCargoTuning patches and transpiles (the Mathf.Max next to DepositThreshold).
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class FarmerJob
    {
        /// <summary>Farm cargo items a farmer carries before it hauls them to storage (the
        /// configured value; at least 1 is used).</summary>
        public static int DepositThreshold = 4;

        private ItemDrop _loose;
        private Pickable _ripe;
        private CropKind _planting;
        private float _searchAt;
        private float _nothingToPickSince;

        /// <summary>One step: haul when the pack is full or holds DepositThreshold farm cargo,
        /// else harvest the ripe crop found, else (at most once a second) search again, timing
        /// how long nothing was found.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(SettlerController settler)
        {
            if (settler == null || settler.Inv == null) return;
            Inventory inv = settler.Inv;
            int cargo = settler.FarmCargoCount();
            bool full = inv.NrOfItems() >= inv.GetWidth() * inv.GetHeight();
            if (cargo > 0 && (full || cargo >= Mathf.Max(1, DepositThreshold)))
            {
                Container storage = settler.ResolveStorage();
                if (storage != null)
                {
                    Haul(settler, storage);
                    return;
                }
            }
            if (_ripe != null)
            {
                Harvest(settler);
                return;
            }
            if (Time.time < _searchAt) return;
            _searchAt = Time.time + 1f;
            if (_loose == null && _planting == null && _nothingToPickSince <= 0f) _nothingToPickSince = Time.time;
        }

        /// <summary>Picks the ripe crop into the settler's pack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Harvest(SettlerController settler)
        {
            Pickable ripe = _ripe;
            _ripe = null;
            if (settler == null || ripe == null || !ripe.CanBePicked()) return;
            ItemDrop drop = ripe.m_itemPrefab != null ? ripe.m_itemPrefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = ripe.m_amount;
                settler.Inv.AddItem(item);
            }
            ripe.SetPicked(true);
            _nothingToPickSince = 0f;
        }

        /// <summary>Moves the settler's farm cargo into storage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Haul(SettlerController settler, Container storage)
        {
            foreach (ItemDrop.ItemData item in settler.Inv.GetAllItems().ToList())
                if (item.m_customData.ContainsKey(SettlerController.FarmCargoKey)) storage.GetInventory().MoveItemToThis(settler.Inv, item);
        }
    }
}
