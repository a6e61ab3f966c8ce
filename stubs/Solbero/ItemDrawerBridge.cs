// Stand-in for Solbero's bridge to item drawers: a drawer holds one kind of item up to a
// capacity; the bridge finds the settlement's drawers and answers whether one can take an item.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public static partial class ItemDrawerBridge
    {
        /// <summary>A drawer seen through the bridge: the drawer component (or its object), the
        /// item it holds, how many, and how many fit.</summary>
        public partial class Target
        {
            internal static readonly List<Target> Live = new List<Target>();

            public Target() { Live.Add(this); }

            public Target(GameObject drawer, string itemName, int capacity) : this()
            {
                _gameObject = drawer;
                _itemName = itemName;
                Capacity = capacity;
            }

            private GameObject _gameObject;
            private string _itemName;
            public Component Drawer;
            public ItemDrop.ItemData Item;

            public GameObject GameObject { get { return _gameObject != null ? _gameObject : Drawer != null ? Drawer.gameObject : null; } }
            /// <summary>Shared name of the item the drawer holds.</summary>
            public string ItemName { get { return _itemName ?? Item?.m_shared.m_name; } }
            private int _amount;
            /// <summary>How many it holds (kept in the drawer's record when it has one).</summary>
            public int Amount { get { return Record != null ? Record.GetInt(AmountKey) : _amount; } set { if (Record != null) Record.Set(AmountKey, value); else _amount = value; } }
            public int Capacity { get; } = int.MaxValue;

            public bool IsValid { get { return GameObject != null && GameObject.activeInHierarchy; } }
            public Vector3 Position { get { return GameObject.transform.position; } }
            public ZNetView View { get { return GameObject != null ? GameObject.GetComponent<ZNetView>() : null; } }

            /// <summary>Puts amount items in; false when they do not fit.</summary>
            public bool Add(int amount, int quality)
            {
                if (!IsValid || amount <= 0 || Amount + amount > Capacity) return false;
                Amount += amount;
                return true;
            }
        }

        /// <summary>The valid drawers within the settler's settlement radius.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<Target> FindTargets(SettlerController settler)
        {
            Target.Live.RemoveAll(t => t.GameObject == null);
            return Target.Live.Where(t => t.IsValid && Vector3.Distance(t.Position, settler.transform.position) <= SettlerController.SettlementRadius).ToList();
        }

        /// <summary>The drawer holds this item, has room for the stack, and the stack carries no custom data.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanStore(ItemDrop.ItemData item, Target target)
        {
            return item != null && target != null && target.IsValid && item.m_shared.m_name == target.ItemName
                   && item.m_customData.Count == 0 && target.Amount + item.m_stack <= target.Capacity;
        }

        /// <summary>The settler may use the drawer: it is valid and not behind a ward it lacks access to.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsManaged(SettlerController settler, Target drawer)
        {
            return settler != null && drawer != null && drawer.IsValid && PrivateArea.CheckAccess(drawer.Position, 0f, false);
        }
    }
}
