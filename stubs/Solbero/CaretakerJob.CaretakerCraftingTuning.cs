// Stand-in for Solbero's caretaker job: its per-step Tick, Exit, and fetching a wanted item from
// the settlement's chests (the members CaretakerCraftingTuning binds).
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class CaretakerJob
    {
        public enum FetchResult { OnTheWay, Done, GaveUp }

        /// <summary>A loose item the caretaker is going to pick up.</summary>
        public ItemDrop _loose;
        /// <summary>A drawer the wanted item is fetched from (chests go in _sourceChest).</summary>
        public ItemDrawerBridge.Target _sourceDrawer;
        /// <summary>When a repair in progress is done; 0 when not repairing.</summary>
        public float _repairDoneAt;

        /// <summary>One step: when idle, surveys for a sort and begins it (else reports idle);
        /// otherwise pursues the chore, going idle when that fails.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(SettlerController settler)
        {
            if (_chore != Chore.Nothing)
            {
                if (!Pursue(settler)) _chore = Chore.Nothing;
                return;
            }
            if (Survey(settler) && Begin(settler)) return;
            settler.SetStatus("$inn_doing_caretaker_idle");
        }

        /// <summary>Leaves the job: releases the source reservation and forgets the chore.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit(SettlerController settler)
        {
            if (_sourceChest != null && !string.IsNullOrEmpty(_wantedItem))
                SettlementChores.WillTake(_sourceChest, _wantedItem, 0, settler.PersistentId);
            _chore = Chore.Nothing;
            _target = null;
            _sourceChest = null;
            _wantedItem = null;
            _remaining = 0;
        }

        /// <summary>Fetches _remaining of _wantedItem from the given chest, else _sourceChest, else
        /// the nearest settlement chest holding it: walks there, then takes what is there into
        /// the pack.</summary>
        public FetchResult Fetch(SettlerController settler, Container from)
        {
            if (string.IsNullOrEmpty(_wantedItem) || _remaining <= 0) return FetchResult.GaveUp;
            Container source = from ?? _sourceChest ?? settler.ResolveIntakeStorages().FirstOrDefault(c => c.GetInventory().CountItems(_wantedItem) > 0);
            if (source == null || source.GetInventory().CountItems(_wantedItem) <= 0) return FetchResult.GaveUp;
            _sourceChest = source;
            if (!settler.CanInteractWith(source.gameObject, 2.8f))
            {
                settler.Approach(source.gameObject, 1.5f, true);
                return FetchResult.OnTheWay;
            }
            int taken = 0;
            foreach (ItemDrop.ItemData item in source.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == _wantedItem).ToList())
            {
                int n = Mathf.Min(item.m_stack, _remaining - taken);
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = n;
                if (n <= 0 || !settler.Inv.AddItem(part)) break;
                source.GetInventory().RemoveItem(item, n);
                taken += n;
            }
            _remaining -= taken;
            return taken > 0 ? FetchResult.Done : FetchResult.GaveUp;
        }
    }
}
