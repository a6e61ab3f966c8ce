// Stand-in for Solbero's SettlerMeals: the meal routine's step that walks to the meal food.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerMeals
    {
        /// <summary>One meal step: takes the meal food once the storage is within reach, else
        /// walks (or runs, when allowed) to it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MealTick()
        {
            if (_mealSource == null) return;
            Vector3 at = _mealSource.transform.position;
            if (Utils.DistanceXZ(_settler.transform.position, at) <= SettlerController.StorageReach)
            {
                Withdraw();
                return;
            }
            _settler._running = _settler.AllowCivilRun(false, at) && !_settler.ShouldForceWalk;
            _settler._moveTarget = at;
        }
    }
}
