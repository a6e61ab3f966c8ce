// Stand-in for Solbero's caretaker job: the station or chest it is working at.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class CaretakerJob
    {
        public GameObject _target;

        /// <summary>The target still exists and is active.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TargetStillValid(SettlerController settler)
        {
            return _target != null && _target.activeInHierarchy;
        }
    }
}
