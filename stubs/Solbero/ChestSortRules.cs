// Stand-in for Solbero's chest sorting rules. A chest's rule is kept on its ZDO:
// "inn_sort_configured" (a rule is set), "inn_sort_kinds" (kind flags), "inn_sort_items"
// (shared names, comma separated) and "inn_chest_sort_kind" (the older single kind). A chest
// without any rule is a catch-all that takes anything.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Solbero
{
    public static partial class ChestSortRules
    {
        private static ZDO Zdo(Container chest)
        {
            ZNetView view = chest != null ? chest.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsConfigured(Container chest)
        {
            ZDO zdo = Zdo(chest);
            return zdo != null && (zdo.GetBool("inn_sort_configured") || zdo.GetInt("inn_chest_sort_kind") != 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int KindsOf(Container chest)
        {
            ZDO zdo = Zdo(chest);
            return zdo != null ? zdo.GetInt("inn_sort_kinds") : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HashSet<string> ReadItems(Container chest)
        {
            ZDO zdo = Zdo(chest);
            string raw = zdo != null ? zdo.GetString("inn_sort_items", "") : "";
            return new HashSet<string>(raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        /// <summary>A configured chest takes the items its rule lists; a chest without a rule
        /// takes anything.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Accepts(Container chest, string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return false;
            return IsConfigured(chest) ? ReadItems(chest).Contains(itemName) : Zdo(chest) != null;
        }

        /// <summary>Caretakers sort materials and food; gear, equipped and quest items stay put.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSortable(ItemDrop.ItemData item)
        {
            return item != null && !item.m_equipped && !item.m_shared.m_questItem && !item.IsEquipable();
        }
    }
}
