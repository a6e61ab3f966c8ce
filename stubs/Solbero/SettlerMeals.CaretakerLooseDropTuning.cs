// Stand-in for Solbero's SettlerMeals: finding food lying loose.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerMeals
    {
        /// <summary>The nearest loose food.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop FindNearestFoodDrop()
        {
            return _settler.NearestLoose(d => d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && d.m_itemData.m_shared.m_food > 0f);
        }
    }
}
