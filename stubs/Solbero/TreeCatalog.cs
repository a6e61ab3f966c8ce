// Stand-in for Solbero's tree catalogue (Solbero.Jobs.TreeCatalog): which items are tree seeds.
using System.Collections.Generic;

namespace Solbero.Jobs
{
    public static partial class TreeCatalog
    {
        /// <summary>Shared names of the items that grow trees.</summary>
        public static readonly HashSet<string> SeedNames = new HashSet<string> { "$item_beechseeds", "$item_pinecone", "$item_fircone", "$item_birchseeds", "$item_oakseeds" };

        public static bool IsSeed(ItemDrop.ItemData item) { return item != null && SeedNames.Contains(item.m_shared.m_name); }
    }
}
