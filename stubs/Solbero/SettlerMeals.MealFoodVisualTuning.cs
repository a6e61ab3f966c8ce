// Stand-in for Solbero's SettlerMeals: fetching the meal food from storage, clearing the meal and the eat animation.
using System.Linq;
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerMeals
    {
        /// <summary>Shared name of the food this meal is for.</summary>
        public string _mealFoodName;
        /// <summary>The storage the meal food is fetched from.</summary>
        public Container _mealSource;

        /// <summary>Takes one meal food from the storage into the pack; returns the count taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Withdraw()
        {
            if (_mealSource == null || string.IsNullOrEmpty(_mealFoodName)) return 0;
            Inventory from = _mealSource.GetInventory();
            ItemDrop.ItemData stack = from.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == _mealFoodName);
            if (stack == null) return 0;
            ItemDrop.ItemData one = stack.Clone();
            one.m_stack = 1;
            if (!_settler._inv.AddItem(one)) return 0;
            from.RemoveItem(stack, 1);
            return 1;
        }

        /// <summary>Forgets the current meal.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearMealState()
        {
            _mealFoodName = null;
            _mealSource = null;
        }

        /// <summary>Starts looking for a meal of the given kind, dropping any earlier one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartLookingFor(int mealKind, int day)
        {
            ClearMealState();
            ZDO zdo = _settler._nview != null ? _settler._nview.GetZDO() : null;
            if (zdo != null) zdo.Set("inn_meal_kind", mealKind);
        }

        /// <summary>Plays the eat animation.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayEatAnimation()
        {
            ZSyncAnimation anim = _settler.GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetTrigger("eat");
        }
    }
}
