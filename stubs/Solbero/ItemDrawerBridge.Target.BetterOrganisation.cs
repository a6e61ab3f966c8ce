// Stand-in for Solbero's drawer target: the item it holds, and the check that a stack fits it.
namespace Solbero
{
    public static partial class ItemDrawerBridge
    {
        public partial class Target
        {
            /// <summary>The prefab name and quality of what the drawer holds.</summary>
            public string PrefabName { get; set; } = "";
            public int Quality { get; set; } = 1;

            /// <summary>A copy of the item the drawer holds, or null when it holds nothing known.</summary>
            public ItemDrop.ItemData ItemTemplate()
            {
                if (string.IsNullOrEmpty(ItemName)) return null;
                ItemDrop.ItemData item = new ItemDrop.ItemData { m_quality = Quality, m_stack = 1 };
                item.m_shared.m_name = ItemName;
                return item;
            }

            public bool Matches(string prefabName, int quality)
            {
                return IsValid && prefabName == PrefabName && quality == Quality;
            }
        }
    }
}
