// Stand-in for Solbero's SettlerController: committed movement, the settler's meals and seats, and its network id.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        private SettlerMeals _meals;
        private SettlerSeats _seats;

        public SettlerMeals Meals => _meals ?? (_meals = new SettlerMeals { _settler = this });
        public SettlerSeats Seats => _seats ?? (_seats = new SettlerSeats { _settler = this });

        /// <summary>Commits the settler to walk to a point for the given kind of target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GoTo(Vector3 point, float stopDistance, bool run, SettlerWork.TargetKind kind, string status, string detail)
        {
            SettlerAI ai = Ai;
            if (ai == null) return;
            ai.MoveTo(point, stopDistance, run);
        }
    }
}
