// Stand-in for Solbero's chest sorting rules: the items a chest is set to hold are kept on its
// ZDO ("inn_sort_items", names separated by commas).
using System.Linq;
using System.Runtime.CompilerServices;
using System;

namespace Solbero
{
    public static partial class ChestSortRules
    {
        /// <summary>How exactly the chest's rule names the item: 0 when it lists the item by name,
        /// int.MaxValue when no rule takes it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Precision(Container container, string itemName)
        {
            ZDO zdo = container != null && container.GetComponent<ZNetView>() is ZNetView view && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || string.IsNullOrEmpty(itemName)) return int.MaxValue;
            string[] items = zdo.GetString("inn_sort_items", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return items.Contains(itemName) ? 0 : int.MaxValue;
        }
    }
}
