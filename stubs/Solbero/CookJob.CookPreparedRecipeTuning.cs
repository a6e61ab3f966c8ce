// Stand-in for Solbero's cook job: picks raw food to cook, fetches what it wants from storage, reports idle.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class CookJob
    {
        public enum Errand { Nothing, Fetch, Load }
        public enum FetchResult { OnTheWay, Done, GaveUp }

        public Errand _errand;
        public ItemDrop _looseDish;
        public string _wantedItem;
        public int _wantedCount;
        public object _drawer;

        /// <summary>One step: when idle, picks raw food to cook and sets off to fetch it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(SettlerController settler)
        {
            if (_errand != Errand.Nothing) return;
            ItemDrop raw = Survey(settler, out Container chest);
            if (raw == null)
            {
                settler.SetStatus(IdleStatus(chest));
                return;
            }
            _wantedItem = raw.m_itemData.m_shared.m_name;
            _wantedCount = 1;
            _errand = Errand.Fetch;
            settler.SetStatus("$inn_doing_cook_fetch");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit(SettlerController settler)
        {
            _errand = Errand.Nothing;
            _wantedItem = null;
            _wantedCount = 0;
        }

        /// <summary>Raw food in the chest that a cooking station in the settlement can cook.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop PickSomethingToCook(SettlerController settler, Container chest, out CookingStation station, out bool blocked)
        {
            station = null;
            blocked = false;
            if (chest == null) return null;
            foreach (CookingStation cooker in Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None))
            {
                if (!settler.InSettlementArea(cooker.transform.position)) continue;
                CookingStation.ItemConversion conversion = cooker.m_conversion.FirstOrDefault(c => c.m_from != null && SettlementStorage.HasSupply(chest, c.m_from.m_itemData.m_shared.m_name, 1));
                if (conversion == null) continue;
                station = cooker;
                return conversion.m_from;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string IdleStatus(Container chest)
        {
            return chest == null ? "$inn_doing_cook_nochest" : "$inn_doing_cook_nothing";
        }

        /// <summary>Takes the wanted items from the chest when in reach, otherwise walks to it.</summary>
        public FetchResult Fetch(SettlerController settler, Container source)
        {
            if (source == null || string.IsNullOrEmpty(_wantedItem) || !SettlementStorage.HasSupply(source, _wantedItem, _wantedCount)) return FetchResult.GaveUp;
            if (!settler.CanInteractWith(source.gameObject, 2.8f))
            {
                settler.Approach(source.gameObject, 1.5f, true);
                return FetchResult.OnTheWay;
            }
            ItemDrop.ItemData template = source.GetInventory().GetAllItems().First(i => i.m_shared.m_name == _wantedItem);
            ItemDrop.ItemData taken = template.Clone();
            taken.m_stack = _wantedCount;
            if (!settler._inv.AddItem(taken)) return FetchResult.GaveUp;
            source.GetInventory().RemoveItem(_wantedItem, _wantedCount);
            return FetchResult.Done;
        }
    }
}
