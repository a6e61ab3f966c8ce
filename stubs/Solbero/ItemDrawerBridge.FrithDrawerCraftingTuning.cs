// Stand-in for Solbero's ItemDrawerBridge: a target made from an ItemDrawers API drawer, read from
// and written to the drawer's networked record (item prefab, amount, quality).
using System;
using API;
using kg_ItemDrawers;
using UnityEngine;

namespace Solbero
{
    public static partial class ItemDrawerBridge
    {
        public partial class Target
        {
            public const string PrefabKey = "Prefab", AmountKey = "Amount", QualityKey = "Quality";
            private ZNetView _view;

            public Target(ItemDrawers_API.Drawer drawer, ZNetView view)
            {
                _view = view;
                _gameObject = view != null ? view.gameObject : null;
                Drawer = view != null ? view.GetComponent<DrawerComponent>() : null;
                ItemDrop prefab = Record != null ? ObjectDB.instance?.GetItemPrefab(Record.GetString(PrefabKey))?.GetComponent<ItemDrop>() : null;
                if (prefab == null) return;
                Item = prefab.m_itemData.Clone();
                Item.m_quality = Quality;
            }

            /// <summary>The drawer's networked record, when the drawer has a view.</summary>
            private ZDO Record { get { ZNetView view = _view != null ? _view : View; return view != null && view.IsValid() ? view.GetZDO() : null; } }

            public int Quality { get { return Record != null ? Record.GetInt(QualityKey, 1) : Item != null ? Item.m_quality : 1; } }

            /// <summary>One of the item the drawer holds, or null when it holds nothing known.</summary>
            public ItemDrop.ItemData ItemTemplate()
            {
                if (Item == null && string.IsNullOrEmpty(ItemName)) return null;
                ItemDrop.ItemData template = Item != null ? Item.Clone() : new ItemDrop.ItemData { m_quality = Quality };
                if (Item == null) template.m_shared.m_name = ItemName;
                template.m_stack = 1;
                return template;
            }

            /// <summary>Takes up to amount out of the drawer (the items are gone).</summary>
            public void Remove(int amount)
            {
                Amount -= Math.Max(0, Math.Min(amount, Amount));
            }
        }
    }
}
