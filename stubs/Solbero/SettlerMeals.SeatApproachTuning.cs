// Stand-in for Solbero's SettlerMeals: sitting down on a meal chair and getting up again.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerMeals
    {
        public Chair _mealChair;
        public bool _mealSitting;

        /// <summary>Sits the settler on the chair's attach point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMealSit(Chair chair)
        {
            _mealChair = chair;
            _mealSitting = true;
            _settler.transform.position = chair.m_attachPoint.position;
        }

        /// <summary>Stands the settler up in front of the chair and frees it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseMealSeat()
        {
            if (_mealSitting && _mealChair != null)
                _settler.transform.position = _mealChair.transform.position + _mealChair.transform.forward * 0.6f;
            _mealSitting = false;
            _mealChair = null;
        }
    }
}
