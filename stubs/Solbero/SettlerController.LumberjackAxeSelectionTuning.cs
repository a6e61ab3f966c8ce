// Stand-in for Solbero's SettlerController axe lookup: the settler's own inventory and FindAxe.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The item in the inventory that does the most chop damage, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop.ItemData FindAxe()
        {
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
                if (item.m_shared.m_damages.m_chop > 0f && (best == null || item.m_shared.m_damages.m_chop > best.m_shared.m_damages.m_chop))
                    best = item;
            return best;
        }
    }
}
