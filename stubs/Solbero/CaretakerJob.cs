// Stand-in for Solbero's caretaker job: surveys source chests for items to sort, carries them
// to a chest or drawer that takes them, and fills up at further sources (CollectMore).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class CaretakerJob
    {
        public enum Chore { Nothing, SortToChest, SortToDrawer, CollectMore }

        /// <summary>Within this horizontal distance of the goal the caretaker counts as arrived.</summary>
        public const float ArriveDistance = 1.5f;

        public Chore _chore;
        /// <summary>Chest the cargo comes from.</summary>
        public Container _sourceChest;
        /// <summary>Where the caretaker is going: a destination chest or drawer, or the next source.</summary>
        public GameObject _target;
        public ItemDrawerBridge.Target _drawerTarget;
        /// <summary>Shared name of the item being sorted and how many are still to deliver.</summary>
        public string _wantedItem;
        public int _remaining;
        /// <summary>Stacks picked up for this sort and not yet delivered.</summary>
        public List<ItemDrop.ItemData> _load = new List<ItemDrop.ItemData>();
        /// <summary>Chests this caretaker tidies, and chests it may sort into.</summary>
        public List<Container> _sources = new List<Container>();
        public List<Container> _destinations = new List<Container>();

        /// <summary>How many tidying scans have run.</summary>
        public int TidyingScans;

        /// <summary>One look for work: a tidying pass; when it finds nothing, the fallback pass
        /// repeats the same scan before the caretaker goes idle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Survey(SettlerController settler)
        {
            if (ConsiderTidying(settler)) return true;
            return ConsiderTidying(settler);
        }

        /// <summary>Looks through the source chests for an item to sort.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConsiderTidying(SettlerController settler)
        {
            TidyingScans++;
            foreach (Container source in _sources)
                if (source != null && FindSortingOffer(settler, source)) return true;
            return false;
        }

        /// <summary>For each item in the source, tries every destination: a drawer that can store
        /// it, else a chest that already holds it. The free count (in the source, less what other
        /// caretakers have reserved) is read per destination. Records the first offer on the job.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FindSortingOffer(SettlerController settler, Container source)
        {
            foreach (ItemDrop.ItemData item in source.GetInventory().GetAllItems().ToList())
            {
                string name = item.m_shared.m_name;
                foreach (ItemDrawerBridge.Target drawer in ItemDrawerBridge.FindTargets(settler))
                {
                    int free = settler.CountIn(source, name) - SettlementChores.BeingTakenFrom(source, name, settler.PersistentId);
                    if (free > 0 && ItemDrawerBridge.IsManaged(settler, drawer) && ItemDrawerBridge.CanStore(item, drawer))
                        return Offer(Chore.SortToDrawer, source, drawer.GameObject, drawer, name, free);
                }
                foreach (Container chest in _destinations)
                {
                    if (chest == null || chest == source) continue;
                    int free = settler.CountIn(source, name) - SettlementChores.BeingTakenFrom(source, name, settler.PersistentId);
                    if (free > 0 && settler.CountIn(chest, name) > 0)
                        return Offer(Chore.SortToChest, source, chest.gameObject, null, name, free);
                }
            }
            return false;
        }

        private bool Offer(Chore chore, Container source, GameObject target, ItemDrawerBridge.Target drawer, string item, int count)
        {
            _chore = chore;
            _sourceChest = source;
            _target = target;
            _drawerTarget = drawer;
            _wantedItem = item;
            _remaining = count;
            return true;
        }

        /// <summary>Starts the chosen chore. A chest sort reserves its items in the source chest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Begin(SettlerController settler)
        {
            if (_chore == Chore.Nothing || _target == null) return false;
            if (_chore == Chore.SortToChest && _sourceChest != null)
                SettlementChores.WillTake(_sourceChest, _wantedItem, _remaining, settler.PersistentId);
            settler.SetStatus("$inn_doing_caretaker_sort");
            return true;
        }

        /// <summary>The goal still exists and its chests (target and source) are still managed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TargetStillValid(SettlerController settler)
        {
            if (_target == null || !_target.activeInHierarchy) return false;
            Container targetChest = _target.GetComponent<Container>();
            if (targetChest != null && !SettlementStorage.IsManaged(settler, targetChest)) return false;
            return _sourceChest == null || SettlementStorage.IsManaged(settler, _sourceChest);
        }

        /// <summary>Walks to the goal and, on arrival, puts the cargo away (or fills up for
        /// CollectMore). False abandons the job: the goal is no longer valid or no route leads there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Pursue(SettlerController settler)
        {
            if (!TargetStillValid(settler)) return false;
            Vector3 goal = _target.transform.position;
            if (Utils.DistanceXZ(settler.transform.position, goal) <= ArriveDistance)
            {
                settler.Hold();
                return _chore == Chore.CollectMore ? CollectHere(settler) : PutAway(settler);
            }
            return settler.GoToChecked(goal, ArriveDistance, true);
        }

        /// <summary>Puts the carried wanted item into the target chest or drawer.</summary>
        public bool PutAway(SettlerController settler)
        {
            int moved = 0;
            foreach (ItemDrop.ItemData item in settler.Inv.GetAllItems().Where(i => i.m_shared.m_name == _wantedItem).ToList())
            {
                int n = item.m_stack;
                bool stored;
                if (_chore == Chore.SortToDrawer)
                    stored = _drawerTarget != null && _drawerTarget.Add(n, item.m_quality);
                else
                {
                    Container chest = _target != null ? _target.GetComponent<Container>() : null;
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_customData.Remove("inn_sort_cargo");
                    stored = chest != null && chest.GetInventory().AddItem(copy);
                }
                if (!stored) break;
                settler.Inv.RemoveItem(item, n);
                moved += n;
            }
            if (moved <= 0) return false;
            _remaining = Mathf.Max(0, _remaining - moved);
            _load.Clear();
            if (_remaining == 0) _chore = Chore.Nothing;
            return true;
        }

        /// <summary>Takes the wanted item from the target chest into the pack, tagged as sorting cargo.</summary>
        public bool CollectHere(SettlerController settler)
        {
            Container chest = _target != null ? _target.GetComponent<Container>() : null;
            if (chest == null) return false;
            int taken = 0;
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == _wantedItem).ToList())
            {
                ItemDrop.ItemData copy = item.Clone();
                copy.m_customData["inn_sort_cargo"] = "1";
                if (!settler.Inv.AddItem(copy)) break;
                chest.GetInventory().RemoveItem(item, item.m_stack);
                _load.Add(copy);
                taken += copy.m_stack;
            }
            if (taken <= 0) return false;
            _remaining += taken;
            return true;
        }

        /// <summary>Makes the optional CollectMore visit: another source chest holding the wanted item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryCollectFromAnother(SettlerController settler)
        {
            Container next = _sources.FirstOrDefault(c => c != null && c != _sourceChest && settler.CountIn(c, _wantedItem) > 0);
            if (next == null) return false;
            _chore = Chore.CollectMore;
            _target = next.gameObject;
            return true;
        }
    }
}
